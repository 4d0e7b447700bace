using System;
using System.Threading;

namespace LanriZo.Sound
{
    /// <summary>
    /// 声音录入设备：把每个录好的缓冲区交给完成委托，再放回设备队列
    /// </summary>
    public class WaveInRecorder : IDisposable
    {
        private IntPtr m_WaveIn;
        private readonly WaveBuffer[] m_Buffers;
        private readonly BufferDoneEventHandler m_DoneProc;
        private readonly WaveNative.WaveDelegate m_Callback;
        private readonly Thread m_Thread;
        private volatile bool m_Finished;

        public WaveInRecorder(int device, WaveFormat format, int bufferSize, int bufferCount, BufferDoneEventHandler doneProc)
        {
            m_DoneProc = doneProc;
            m_Callback = new WaveNative.WaveDelegate(WaveInProc);
            WaveNative.Try(WaveNative.waveInOpen(out m_WaveIn, device, format, m_Callback, IntPtr.Zero, WaveNative.CALLBACK_FUNCTION));
            m_Buffers = new WaveBuffer[bufferCount];
            for (int i = 0; i < bufferCount; i++)
            {
                m_Buffers[i] = new WaveBuffer(bufferSize);
                WaveNative.Try(WaveNative.waveInPrepareHeader(m_WaveIn, m_Buffers[i].Header, WaveBuffer.HeaderSize));
                WaveNative.Try(WaveNative.waveInAddBuffer(m_WaveIn, m_Buffers[i].Header, WaveBuffer.HeaderSize));
            }
            m_Thread = new Thread(ThreadProc);
            m_Thread.IsBackground = true;
            m_Thread.Start();
            WaveNative.Try(WaveNative.waveInStart(m_WaveIn));
        }

        private void WaveInProc(IntPtr hdrvr, int uMsg, IntPtr dwUser, IntPtr wavhdr, IntPtr dwParam2)
        {
            if (uMsg != WaveNative.MM_WIM_DATA) return;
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
                m_DoneProc(b.Data, b.BytesRecorded);
                WaveNative.waveInAddBuffer(m_WaveIn, b.Header, WaveBuffer.HeaderSize);
            }
        }

        public void Dispose()
        {
            if (m_Finished) return;
            m_Finished = true;
            m_Thread.Join();
            WaveNative.waveInReset(m_WaveIn);
            foreach (WaveBuffer b in m_Buffers)
            {
                WaveNative.waveInUnprepareHeader(m_WaveIn, b.Header, WaveBuffer.HeaderSize);
            }
            WaveNative.waveInClose(m_WaveIn);
            foreach (WaveBuffer b in m_Buffers) b.Dispose();
        }
    }
}
