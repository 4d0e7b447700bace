using System;
using System.Threading;

namespace LanriZo.Sound
{
    /// <summary>
    /// 声音输出设备：保持bufferCount个缓冲区在设备队列中，由填充委托提供每个缓冲区的数据
    /// </summary>
    public class WaveOutPlayer : IDisposable
    {
        private IntPtr m_WaveOut;
        private readonly WaveBuffer[] m_Buffers;
        private readonly BufferFillEventHandler m_FillProc;
        private readonly WaveNative.WaveDelegate m_Callback;
        private readonly Thread m_Thread;
        private volatile bool m_Finished;

        public WaveOutPlayer(int device, WaveFormat format, int bufferSize, int bufferCount, BufferFillEventHandler fillProc)
        {
            m_FillProc = fillProc;
            m_Callback = new WaveNative.WaveDelegate(WaveOutProc);
            WaveNative.Try(WaveNative.waveOutOpen(out m_WaveOut, device, format, m_Callback, IntPtr.Zero, WaveNative.CALLBACK_FUNCTION));
            m_Buffers = new WaveBuffer[bufferCount];
            for (int i = 0; i < bufferCount; i++)
            {
                m_Buffers[i] = new WaveBuffer(bufferSize);
                WaveNative.Try(WaveNative.waveOutPrepareHeader(m_WaveOut, m_Buffers[i].Header, WaveBuffer.HeaderSize));
                m_Buffers[i].Done.Set();
            }
            m_Thread = new Thread(ThreadProc);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        private void WaveOutProc(IntPtr hdrvr, int uMsg, IntPtr dwUser, IntPtr wavhdr, IntPtr dwParam2)
        {
            if (uMsg != WaveNative.MM_WOM_DONE) return;
            foreach (WaveBuffer b in m_Buffers)
            {
                if (b.Header == wavhdr) { b.Done.Set(); return; }
            }
        }

        private void ThreadProc()
        {
            for (int i = 0; !m_Finished; i = (i + 1) % m_Buffers.Length)
            {
                WaveBuffer b = m_Buffers[i];
                while (!b.Done.WaitOne(100)) { if (m_Finished) return; }
                if (m_Finished) return;
                m_FillProc(b.Data, b.Size);
                WaveNative.waveOutWrite(m_WaveOut, b.Header, WaveBuffer.HeaderSize);
            }
        }

        public void Dispose()
        {
            if (m_Finished) return;
            m_Finished = true;
            m_Thread.Join();
            WaveNative.waveOutReset(m_WaveOut);
            foreach (WaveBuffer b in m_Buffers)
            {
                WaveNative.waveOutUnprepareHeader(m_WaveOut, b.Header, WaveBuffer.HeaderSize);
            }
            WaveNative.waveOutClose(m_WaveOut);
            foreach (WaveBuffer b in m_Buffers) b.Dispose();
        }
    }
}
