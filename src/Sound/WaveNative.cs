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
}
