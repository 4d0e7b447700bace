/*
 * Stand-in for the Windows sound device API (winmm) that LanriZo.Sound calls, for running the
 * library under Mono on a machine without a sound device. Mono loads it in winmm's place through
 * the dllmap in LanriZo.dll.config.
 * Output device: each queued buffer is written, in order and at the format's byte rate, to the
 * file named by LANRIZO_WAVE_OUT, then handed back done (WOM_DONE).
 * Input device: each queued buffer is filled from the file named by LANRIZO_WAVE_IN (silence after
 * its end), at the format's byte rate, then handed back (WIM_DATA).
 * mciSendString: "play <file> [repeat]" writes the file's samples (the data chunk of a WAVE file,
 * else the whole file) once to LANRIZO_WAVE_OUT; "stop" and "close" succeed.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_NODRIVER 6
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_FILE_NOT_FOUND 275
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16
#define WOM_DONE 0x3BD
#define WIM_DATA 0x3C0

#pragma pack(push, 2)
typedef struct { int16_t tag, channels; int32_t rate, avgBytes; int16_t blockAlign, bits, cbSize; } WaveFormat;
#pragma pack(pop)

typedef struct WaveHdr {
    char *data; uint32_t length, recorded; intptr_t user; uint32_t flags, loops;
    struct WaveHdr *next; intptr_t reserved;
} WaveHdr;

typedef void (*WaveCallback)(void *dev, uint32_t msg, intptr_t inst, WaveHdr *hdr, intptr_t p2);

typedef struct {
    int input, started, stop;
    int avgBytes;
    FILE *file;
    WaveCallback callback;
    intptr_t inst;
    WaveHdr *head, *tail;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    pthread_t thread;
} Device;

static void done(Device *d, WaveHdr *h)
{
    h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    if (d->callback) d->callback(d, d->input ? WIM_DATA : WOM_DONE, d->inst, h, 0);
}

static void *worker(void *arg)
{
    Device *d = arg;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        while (!d->stop && (!d->head || (d->input && !d->started)))
            pthread_cond_wait(&d->cond, &d->lock);
        if (d->stop) { pthread_mutex_unlock(&d->lock); return NULL; }
        WaveHdr *h = d->head;
        d->head = h->next;
        if (!d->head) d->tail = NULL;
        pthread_mutex_unlock(&d->lock);

        usleep((useconds_t)((double)h->length * 1000000.0 / (d->avgBytes > 0 ? d->avgBytes : 1)));
        if (d->input) {
            size_t n = fread(h->data, 1, h->length, d->file);
            memset(h->data + n, 0, h->length - n);
            h->recorded = h->length;
        } else {
            fwrite(h->data, 1, h->length, d->file);
            fflush(d->file);
        }
        done(d, h);
    }
}

static uint32_t open_device(Device **out, int input, const WaveFormat *fmt, WaveCallback cb, intptr_t inst)
{
    const char *name = getenv(input ? "LANRIZO_WAVE_IN" : "LANRIZO_WAVE_OUT");
    if (!name || !*name) return MMSYSERR_NODRIVER;
    FILE *f = fopen(name, input ? "rb" : "ab");
    if (!f) return MMSYSERR_ERROR;
    Device *d = calloc(1, sizeof *d);
    d->input = input;
    d->avgBytes = fmt->avgBytes;
    d->file = f;
    d->callback = cb;
    d->inst = inst;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->cond, NULL);
    pthread_create(&d->thread, NULL, worker, d);
    *out = d;
    return MMSYSERR_NOERROR;
}

static uint32_t queue(Device *d, WaveHdr *h)
{
    if (!(h->flags & WHDR_PREPARED)) return MMSYSERR_ERROR;
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->next = NULL;
    h->recorded = 0;
    pthread_mutex_lock(&d->lock);
    if (d->tail) d->tail->next = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Hands every buffer still queued back as done, as the device API does on reset. */
static uint32_t reset(Device *d)
{
    pthread_mutex_lock(&d->lock);
    WaveHdr *h = d->head;
    d->head = d->tail = NULL;
    d->started = 0;
    pthread_mutex_unlock(&d->lock);
    while (h) { WaveHdr *n = h->next; done(d, h); h = n; }
    return MMSYSERR_NOERROR;
}

static uint32_t close_device(Device *d)
{
    pthread_mutex_lock(&d->lock);
    d->stop = 1;
    pthread_cond_signal(&d->cond);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    fclose(d->file);
    free(d);
    return MMSYSERR_NOERROR;
}

static uint32_t prepare(WaveHdr *h) { h->flags |= WHDR_PREPARED; return MMSYSERR_NOERROR; }
static uint32_t unprepare(WaveHdr *h) { h->flags &= ~WHDR_PREPARED; return MMSYSERR_NOERROR; }

uint32_t waveOutOpen(Device **d, int dev, const WaveFormat *f, WaveCallback cb, intptr_t inst, uint32_t fl) { return open_device(d, 0, f, cb, inst); }
uint32_t waveOutPrepareHeader(Device *d, WaveHdr *h, uint32_t size) { return prepare(h); }
uint32_t waveOutUnprepareHeader(Device *d, WaveHdr *h, uint32_t size) { return unprepare(h); }
uint32_t waveOutWrite(Device *d, WaveHdr *h, uint32_t size) { return queue(d, h); }
uint32_t waveOutReset(Device *d) { return reset(d); }
uint32_t waveOutClose(Device *d) { return close_device(d); }

uint32_t waveInOpen(Device **d, int dev, const WaveFormat *f, WaveCallback cb, intptr_t inst, uint32_t fl) { return open_device(d, 1, f, cb, inst); }
uint32_t waveInPrepareHeader(Device *d, WaveHdr *h, uint32_t size) { return prepare(h); }
uint32_t waveInUnprepareHeader(Device *d, WaveHdr *h, uint32_t size) { return unprepare(h); }
uint32_t waveInAddBuffer(Device *d, WaveHdr *h, uint32_t size) { return queue(d, h); }
uint32_t waveInReset(Device *d) { return reset(d); }
uint32_t waveInClose(Device *d) { return close_device(d); }
uint32_t waveInStart(Device *d)
{
    pthread_mutex_lock(&d->lock);
    d->started = 1;
    pthread_cond_signal(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Writes the samples of a sound file to the output file. */
static int play_file(const char *path)
{
    const char *outName = getenv("LANRIZO_WAVE_OUT");
    FILE *in = fopen(path, "rb");
    if (!in) return MCIERR_FILE_NOT_FOUND;
    if (!outName || !*outName) { fclose(in); return MMSYSERR_NODRIVER; }
    fseek(in, 0, SEEK_END);
    long size = ftell(in);
    unsigned char *buf = malloc(size > 0 ? size : 1);
    fseek(in, 0, SEEK_SET);
    size = (long)fread(buf, 1, size, in);
    fclose(in);
    long start = 0, len = size;
    if (size >= 12 && !memcmp(buf, "RIFF", 4) && !memcmp(buf + 8, "WAVE", 4)) {
        for (long p = 12; p + 8 <= size;) {
            uint32_t n = buf[p + 4] | buf[p + 5] << 8 | buf[p + 6] << 16 | (uint32_t)buf[p + 7] << 24;
            if (!memcmp(buf + p, "data", 4)) { start = p + 8; len = n < size - start ? n : size - start; break; }
            p += 8 + n + (n & 1);
        }
    }
    FILE *out = fopen(outName, "ab");
    if (out) { fwrite(buf + start, 1, len, out); fclose(out); }
    free(buf);
    return out ? MMSYSERR_NOERROR : MMSYSERR_ERROR;
}

int mciSendString(const char *command, char *ret, int retLength, intptr_t hwnd)
{
    char verb[16] = "", name[4096] = "";
    if (sscanf(command, "%15s %4095s", verb, name) < 2) return MCIERR_UNRECOGNIZED_COMMAND;
    if (!strcmp(verb, "play")) return play_file(name);
    if (!strcmp(verb, "stop") || !strcmp(verb, "close")) return MMSYSERR_NOERROR;
    return MCIERR_UNRECOGNIZED_COMMAND;
}
