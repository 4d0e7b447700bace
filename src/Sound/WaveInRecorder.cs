using System;

namespace LanriZo.Sound
{
    /// <summary>
    /// 声音录入设备：把每个录好的缓冲区交给完成委托，再放回设备队列
    /// </summary>
    public class WaveInRecorder : IDisposable
    {
        private IntPtr m_WaveIn;
        private readonly WaveQueue m_Queue;
        private readonly BufferDoneEventHandler m_DoneProc;

        public WaveInRecorder(int device, WaveFormat format, int bufferSize, int bufferCount, BufferDoneEventHandler doneProc)
        {
            m_DoneProc = doneProc;
            m_Queue = new WaveQueue(bufferSize, bufferCount, WaveNative.MM_WIM_DATA, Recorded);
            WaveNative.Try(WaveNative.waveInOpen(out m_WaveIn, device, format, m_Queue.Callback, IntPtr.Zero, WaveNative.CALLBACK_FUNCTION));
            foreach (WaveBuffer b in m_Queue.Buffers)
            {
                WaveNative.Try(WaveNative.waveInPrepareHeader(m_WaveIn, b.Header, WaveBuffer.HeaderSize));
                WaveNative.Try(WaveNative.waveInAddBuffer(m_WaveIn, b.Header, WaveBuffer.HeaderSize));
            }
            m_Queue.Start();
            WaveNative.Try(WaveNative.waveInStart(m_WaveIn));
        }

        private void Recorded(WaveBuffer b)
        {
            m_DoneProc(b.Data, b.BytesRecorded);
            WaveNative.waveInAddBuffer(m_WaveIn, b.Header, WaveBuffer.HeaderSize);
        }

        public void Dispose()
        {
            if (!m_Queue.Stop()) return;
            WaveNative.waveInReset(m_WaveIn);
            foreach (WaveBuffer b in m_Queue.Buffers)
            {
                WaveNative.waveInUnprepareHeader(m_WaveIn, b.Header, WaveBuffer.HeaderSize);
            }
            WaveNative.waveInClose(m_WaveIn);
            m_Queue.Dispose();
        }
    }
}
