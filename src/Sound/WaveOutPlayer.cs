using System;

namespace LanriZo.Sound
{
    /// <summary>
    /// 声音输出设备：保持bufferCount个缓冲区在设备队列中，由填充委托提供每个缓冲区的数据
    /// </summary>
    public class WaveOutPlayer : IDisposable
    {
        private IntPtr m_WaveOut;
        private readonly WaveQueue m_Queue;
        private readonly BufferFillEventHandler m_FillProc;

        public WaveOutPlayer(int device, WaveFormat format, int bufferSize, int bufferCount, BufferFillEventHandler fillProc)
        {
            m_FillProc = fillProc;
            m_Queue = new WaveQueue(bufferSize, bufferCount, WaveNative.MM_WOM_DONE, Fill);
            WaveNative.Try(WaveNative.waveOutOpen(out m_WaveOut, device, format, m_Queue.Callback, IntPtr.Zero, WaveNative.CALLBACK_FUNCTION));
            foreach (WaveBuffer b in m_Queue.Buffers)
            {
                WaveNative.Try(WaveNative.waveOutPrepareHeader(m_WaveOut, b.Header, WaveBuffer.HeaderSize));
                b.Done.Set();
            }
            m_Queue.Start();
        }

        private void Fill(WaveBuffer b)
        {
            m_FillProc(b.Data, b.Size);
            WaveNative.waveOutWrite(m_WaveOut, b.Header, WaveBuffer.HeaderSize);
        }

        public void Dispose()
        {
            if (!m_Queue.Stop()) return;
            WaveNative.waveOutReset(m_WaveOut);
            foreach (WaveBuffer b in m_Queue.Buffers)
            {
                WaveNative.waveOutUnprepareHeader(m_WaveOut, b.Header, WaveBuffer.HeaderSize);
            }
            WaveNative.waveOutClose(m_WaveOut);
            m_Queue.Dispose();
        }
    }
}
