/*
 * Stand-in for the few Windows kernel32 calls that LanriZo makes (CysabexFileStream,
 * CysabexTools.ClearMemory, CysabexSoundPlay), for running the library under Mono on Linux.
 * Mono loads it in kernel32's place through the dllmap in LanriZo.dll.config.
 * Files and mappings are real POSIX ones (open, fstat, mmap, shm_open); handles are numbers
 * that are never reused, so a second CloseHandle on one handle is harmless.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <malloc.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define PAGE_READWRITE 4
#define FILE_MAP_WRITE 2
#define INVALID_HANDLE ((intptr_t)-1)

/* FileMode values as the .NET enum passes them */
#define MODE_CREATE_NEW 1
#define MODE_CREATE 2
#define MODE_OPEN 3
#define MODE_OPEN_OR_CREATE 4
#define MODE_TRUNCATE 5

typedef struct Handle { intptr_t id; int fd; int mapping; size_t size; struct Handle *next; } Handle;
typedef struct View { void *addr; size_t size; struct View *next; } View;

static Handle *handles;
static View *views;
static intptr_t next_id = 0x1000;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static intptr_t add_handle(int fd, int mapping, size_t size)
{
    Handle *h = calloc(1, sizeof *h);
    pthread_mutex_lock(&lock);
    h->id = next_id++;
    h->fd = fd;
    h->mapping = mapping;
    h->size = size;
    h->next = handles;
    handles = h;
    pthread_mutex_unlock(&lock);
    return h->id;
}

static Handle *find_handle(intptr_t id)
{
    pthread_mutex_lock(&lock);
    Handle *h = handles;
    while (h && h->id != id) h = h->next;
    pthread_mutex_unlock(&lock);
    return h;
}

intptr_t CreateFile(const char *name, uint32_t access, int share, void *security, int mode, int flags, intptr_t tmpl)
{
    int oflags = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    switch (mode) {
    case MODE_CREATE_NEW: oflags |= O_CREAT | O_EXCL; break;
    case MODE_CREATE: oflags |= O_CREAT | O_TRUNC; break;
    case MODE_OPEN_OR_CREATE: oflags |= O_CREAT; break;
    case MODE_TRUNCATE: oflags |= O_TRUNC; break;
    }
    int fd = open(name, oflags, 0644);
    return fd < 0 ? INVALID_HANDLE : add_handle(fd, 0, 0);
}

uint32_t GetFileSize(intptr_t file, uint32_t *high)
{
    Handle *h = find_handle(file);
    struct stat st;
    if (!h || fstat(h->fd, &st) != 0) return 0xFFFFFFFFu;
    if (high) *high = (uint32_t)((uint64_t)st.st_size >> 32);
    return (uint32_t)st.st_size;
}

intptr_t CreateFileMapping(intptr_t file, void *security, uint32_t protect, uint32_t high, uint32_t low, const char *name)
{
    size_t size = ((size_t)high << 32) | low;
    int fd;
    if (file == INVALID_HANDLE) {
        /* A named map without a file: shared memory that every opener of the name sees. */
        char shm[256] = "/";
        strncat(shm, name ? name : "lanrizo", sizeof shm - 2);
        fd = shm_open(shm, O_RDWR | O_CREAT, 0600);
    } else {
        Handle *h = find_handle(file);
        fd = h ? dup(h->fd) : -1;
    }
    if (fd < 0) return 0;
    struct stat st;
    fstat(fd, &st);
    if (size == 0) size = st.st_size;
    if ((off_t)size > st.st_size && protect == PAGE_READWRITE && ftruncate(fd, size) != 0) {
        close(fd);
        return 0;
    }
    if (size == 0) { close(fd); return 0; }
    return add_handle(fd, 1, size);
}

void *MapViewOfFile(intptr_t mapping, uint32_t access, uint32_t high, uint32_t low, size_t count)
{
    Handle *h = find_handle(mapping);
    if (!h || !h->mapping) return NULL;
    off_t offset = ((off_t)high << 32) | low;
    size_t size = count ? count : h->size - offset;
    int writable = (access & FILE_MAP_WRITE) != 0;
    void *p = mmap(NULL, size, PROT_READ | (writable ? PROT_WRITE : 0), MAP_SHARED, h->fd, offset);
    if (p == MAP_FAILED) return NULL;
    View *v = calloc(1, sizeof *v);
    v->addr = p;
    v->size = size;
    pthread_mutex_lock(&lock);
    v->next = views;
    views = v;
    pthread_mutex_unlock(&lock);
    return p;
}

int UnmapViewOfFile(void *addr)
{
    View *v = NULL;
    pthread_mutex_lock(&lock);
    for (View **pv = &views; *pv; pv = &(*pv)->next)
        if ((*pv)->addr == addr) { v = *pv; *pv = v->next; break; }
    pthread_mutex_unlock(&lock);
    if (!v) return 0;
    msync(v->addr, v->size, MS_SYNC);
    munmap(v->addr, v->size);
    free(v);
    return 1;
}

int CloseHandle(intptr_t id)
{
    Handle *h = NULL;
    pthread_mutex_lock(&lock);
    for (Handle **ph = &handles; *ph; ph = &(*ph)->next)
        if ((*ph)->id == id) { h = *ph; *ph = h->next; break; }
    pthread_mutex_unlock(&lock);
    if (!h) return 0;
    close(h->fd);
    free(h);
    return 1;
}

intptr_t GetCurrentProcess(void) { return -1; }

/* Windows trims the working set; here the allocator gives its free memory back. */
int SetProcessWorkingSetSize(intptr_t process, intptr_t min, intptr_t max)
{
    return process == -1 ? malloc_trim(0) >= 0 : 0;
}

/* Linux has no 8.3 names: the short form of a path is the path itself. */
uint32_t GetShortPathName(const char *path, char *out, uint32_t len)
{
    if (access(path, F_OK) != 0) return 0;
    size_t n = strlen(path);
    if (n + 1 > len) return (uint32_t)(n + 1);
    memcpy(out, path, n + 1);
    return (uint32_t)n;
}
