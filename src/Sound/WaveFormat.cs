using System;
using System.Runtime.InteropServices;

namespace LanriZo.Sound
{
    /// <summary>
    /// 声音格式(WAVEFORMATEX)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormat
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;

        /// <summary>
        /// 按采样率、采样位数、声道创建PCM格式
        /// </summary>
        public WaveFormat(int rate, int bits, int channels)
        {
            wFormatTag = (short)WaveFormats.Pcm;
            nChannels = (short)channels;
            nSamplesPerSec = rate;
            wBitsPerSample = (short)bits;
            nBlockAlign = (short)(channels * (bits / 8));
            nAvgBytesPerSec = nBlockAlign * rate;
        }
    }
}
