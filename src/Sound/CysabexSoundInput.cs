/*
 * Plays raw PCM audio by queuing caller bytes in a FIFO stream that a WaveOutPlayer drains through
 * the Filler callback. The constructor builds the wave format, clears any earlier stream and
 * player, and then opens the output device with Filler. Play appends data, and Stop releases both
 * objects. Whenever the queue holds less than one full buffer, Filler outputs silence, so partial
 * data waits until enough has accumulated.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LanriZo.Sound
{
    public class CysabexSoundInput
    {
        WaveFormat fmt;
        FifoStream soundstream;         //实体化声音数据流
        WaveOutPlayer outplay;          //输出声音设备
        /// <summary>
        /// Reused scratch buffer that grows only when a callback asks for more bytes than it
        /// currently holds.
        /// </summary>
        byte[] m_PlayBuffer;
        int OutLength = 3072;
        int Timeouts = 3;

        #region 声音输出;
        public CysabexSoundInput(CysabexSecond second, CysabexBits bits, CysabexChannels chanels, int outLength, int timeouts)
        {
            try
            {
                OutLength = outLength;              //设置声音数据缓冲区大小
                Timeouts = timeouts;                //设置缓冲区超时时长

                fmt = new WaveFormat((int)second, (int)bits, (int)chanels);

                fmt.nChannels = (short)chanels;
                fmt.wBitsPerSample = (short)bits;
                fmt.nSamplesPerSec = (int)second;

                fmt.wFormatTag = (short)WaveFormats.Pcm;
                // One frame is channels times bytes per sample: 16-bit stereo gives 2 * 2 = 4
                // bytes, and at 44100 samples per second that is 176400 bytes per second.
                fmt.nBlockAlign = (short)(fmt.nChannels * (fmt.wBitsPerSample / 8));
                fmt.nAvgBytesPerSec = fmt.nBlockAlign * fmt.nSamplesPerSec;
 
                //每次启动都先结束声音，再继续运行
                Stop();
                //实体化声音数据流
                soundstream = new FifoStream();
                soundstream.Flush();
                //实体化声音输出设备
                outplay = new WaveOutPlayer(-1, fmt, OutLength, Timeouts, Filler);

            }
            catch
            {
                //设备打开失败时释放已创建的对象，并报告错误
                Stop();
                // Rethrows the original exception once the partly built objects are released.
                throw;
            }
        }
        /// <summary>
        /// 播放声音
        /// </summary>
        /// <param name="playbyte">数据</param>
        public void Play(byte[] playbyte)
        {
            try
            {
                // Any exception is ignored, and the data is then dropped.
                soundstream.Write(playbyte, 0, playbyte.Length);
            }
            catch
            {
            }
        }
        /// <summary>
        /// 声音数据填充
        /// </summary>
        /// <param name="data">指针</param>
        /// <param name="size">数据大小</param>
        private void Filler(IntPtr data, int size)
        {
            try
            {
                if (m_PlayBuffer == null || m_PlayBuffer.Length < size)
                {
                    m_PlayBuffer = new byte[size];
                }
                // With 1000 bytes queued and size 3072, nothing is read, so the 1000 bytes stay
                // queued while silence plays.
                if (soundstream.Length >= size)
                {
                    soundstream.Read(m_PlayBuffer, 0, size);
                }
                else
                {
                    // Fills the whole buffer, but only the first size bytes are copied out.
                    for (int i = 0; i < m_PlayBuffer.Length; i++)
                    {
                        m_PlayBuffer[i] = (byte)(fmt.wBitsPerSample == 8 ? 128 : 0);//8位PCM的静音为128
                    }
                }
                Marshal.Copy(m_PlayBuffer, 0, data, size);
            }
            catch
            {

            }
        }
        /// <summary>
        /// 结束声音输出;
        /// </summary>
        public void Stop()
        {
            stopfun();
        }
        private void stopfun()
        {

            try
            {
                if (soundstream != null)
                {
                    soundstream.Close();
                    soundstream.Dispose();
                }
                if (outplay != null)
                {
                    outplay.Dispose();
                }
            }
            catch
            {
            }
            // The fields are cleared even if disposal threw, so Stop can safely run again.
            outplay = null;
            soundstream = null;

        }

        #endregion;
    }
}
