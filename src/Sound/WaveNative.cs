using System;
using System.Runtime.InteropServices;

namespace LanriZo.Sound
{
    /// <summary>
    /// winmm 声音设备接口
    /// </summary>
    internal static class WaveNative
    {
        public const int MMSYSERR_NOERROR = 0;
        public const int MM_WOM_DONE = 0x3BD;
        public const int MM_WIM_DATA = 0x3C0;
        public const int CALLBACK_FUNCTION = 0x00030000;

        [StructLayout(LayoutKind.Sequential)]
        public struct WaveHdr
        {
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags;
            public int dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        public delegate void WaveDelegate(IntPtr hdrvr, int uMsg, IntPtr dwUser, IntPtr wavhdr, IntPtr dwParam2);

        private const string mmdll = "winmm.dll";

        [DllImport(mmdll)]
        public static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, WaveFormat lpFormat, WaveDelegate dwCallback, IntPtr dwInstance, int dwFlags);
        [DllImport(mmdll)]
        public static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport(mmdll)]
        public static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport(mmdll)]
        public static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport(mmdll)]
        public static extern int waveOutReset(IntPtr hWaveOut);
        [DllImport(mmdll)]
        public static extern int waveOutClose(IntPtr hWaveOut);

        [DllImport(mmdll)]
        public static extern int waveInOpen(out IntPtr phwi, int uDeviceID, WaveFormat lpFormat, WaveDelegate dwCallback, IntPtr dwInstance, int dwFlags);
        [DllImport(mmdll)]
        public static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport(mmdll)]
        public static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport(mmdll)]
        public static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport(mmdll)]
        public static extern int waveInStart(IntPtr hwi);
        [DllImport(mmdll)]
        public static extern int waveInReset(IntPtr hwi);
        [DllImport(mmdll)]
        public static extern int waveInClose(IntPtr hwi);

        public static void Try(int err)
        {
            if (err != MMSYSERR_NOERROR) throw new Exception("winmm error " + err);
        }
    }

    /// <summary>
    /// 一个设备缓冲区：非托管的WAVEHDR和数据，设备用完后置位
    /// </summary>
    internal class WaveBuffer : IDisposable
    {
        public readonly IntPtr Header;
        public readonly IntPtr Data;
        public readonly int Size;
        public readonly System.Threading.AutoResetEvent Done = new System.Threading.AutoResetEvent(false);

        public WaveBuffer(int size)
        {
            Size = size;
            Data = Marshal.AllocHGlobal(size);
            Header = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveNative.WaveHdr)));
            WaveNative.WaveHdr hdr = new WaveNative.WaveHdr();
            hdr.lpData = Data;
            hdr.dwBufferLength = size;
            Marshal.StructureToPtr(hdr, Header, false);
        }

        public static int HeaderSize { get { return Marshal.SizeOf(typeof(WaveNative.WaveHdr)); } }

        public int BytesRecorded
        {
            get { return ((WaveNative.WaveHdr)Marshal.PtrToStructure(Header, typeof(WaveNative.WaveHdr))).dwBytesRecorded; }
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Header);
            Marshal.FreeHGlobal(Data);
            Done.Close();
        }
    }

    /// <summary>
    /// 设备缓冲区队列：设备回调置位用完的缓冲区，工作线程按顺序把它们交给处理委托
    /// </summary>
    internal class WaveQueue : IDisposable
    {
        public readonly WaveBuffer[] Buffers;
        public readonly WaveNative.WaveDelegate Callback;
        private readonly int m_DoneMessage;
        private readonly Action<WaveBuffer> m_Process;
        private readonly System.Threading.Thread m_Thread;
        private volatile bool m_Finished;

        public WaveQueue(int bufferSize, int bufferCount, int doneMessage, Action<WaveBuffer> process)
        {
            m_DoneMessage = doneMessage;
            m_Process = process;
            Callback = new WaveNative.WaveDelegate(WaveProc);
            Buffers = new WaveBuffer[bufferCount];
            for (int i = 0; i < bufferCount; i++) Buffers[i] = new WaveBuffer(bufferSize);
            m_Thread = new System.Threading.Thread(ThreadProc);
            m_Thread.IsBackground = true;
        }

        public void Start()
        {
            m_Thread.Start();
        }

        private void WaveProc(IntPtr hdrvr, int uMsg, IntPtr dwUser, IntPtr wavhdr, IntPtr dwParam2)
        {
            if (uMsg != m_DoneMessage) return;
            foreach (WaveBuffer b in Buffers)
            {
                if (b.Header == wavhdr) { b.Done.Set(); return; }
            }
        }

        private void ThreadProc()
        {
            for (int i = 0; !m_Finished; i = (i + 1) % Buffers.Length)
            {
                WaveBuffer b = Buffers[i];
                while (!b.Done.WaitOne(100)) { if (m_Finished) return; }
                if (m_Finished) return;
                m_Process(b);
            }
        }

        /// <summary>
        /// 停止工作线程；已停止过则返回false
        /// </summary>
        public bool Stop()
        {
            if (m_Finished) return false;
            m_Finished = true;
            m_Thread.Join();
            return true;
        }

        public void Dispose()
        {
            foreach (WaveBuffer b in Buffers) b.Dispose();
        }
    }
}
