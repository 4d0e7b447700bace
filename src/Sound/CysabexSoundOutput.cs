using System;


namespace LanriZo.Sound
{
    /// <summary>
    /// 声音录入和输出
    /// </summary>
    public class CysabexSoundOutput
    {
        /// <summary>
        /// 声音录入对象
        /// </summary>
        private WaveInRecorder SoundInRecorder = null;

        /// <summary>
        /// 定义发送字节
        /// </summary>
        private byte[] SendSoundBuffer = null;

        /// <summary>
        /// 创建 WaveFormat对象
        /// </summary>
        private WaveFormat fmt;

        private int OutLength = 3072;

        private int Timeouts = 3;

        /// <summary>
        /// 声音编码初始化
        /// </summary>
        /// <param name="second">采样频率</param>
        /// <param name="bits">声音位数</param>
        /// <param name="chanels">声道</param>
        public CysabexSoundOutput(CysabexSecond second, CysabexBits bits, CysabexChannels chanels,int outLength,int timeouts)
        {
            try
            {
                OnSoundRecord += new OnSoundRecordEventArgsHandler(CysabexSoundOutput_OnSoundRecord);
                OutLength = outLength;
                Timeouts = timeouts;

                //创建 WaveFormat对象
                fmt = new WaveFormat(
                    (int)second
                    , (int)bits
                    , (int)chanels);

                fmt.nChannels = (short)chanels;
                fmt.wBitsPerSample = (short)bits;
                fmt.nSamplesPerSec = (int)second;
                fmt.wFormatTag = (short)WaveFormats.Pcm;
                fmt.nBlockAlign = (short)(fmt.nChannels * (fmt.wBitsPerSample / 8));
                fmt.nAvgBytesPerSec = fmt.nBlockAlign * fmt.nSamplesPerSec;
            }
            catch
            {
            }
        }

        #region 事件通知

        public delegate void OnSoundRecordEventArgsHandler(object sender, byte[] RecordBytes);

        /// <summary>
        /// 声音输出 传递 事件 
        /// </summary>
        private OnSoundRecordEventArgsHandler onSoundRecord;
        public event OnSoundRecordEventArgsHandler OnSoundRecord
        {
            add
            {
                lock (this) { onSoundRecord += value; }
            }
            remove
            {
                lock (this) { onSoundRecord -= value; }
            }
        }
        private void CysabexSoundOutput_OnSoundRecord(object sender, byte[] RecordBytes)
        {
        }
        #endregion

        #region 开启声音输出


        /// <summary>
        /// 开启声音输出
        /// </summary>
        public void Start()
        {
            startRecord();
        }

        #region 开启和停止声音录入

        /// <summary>
        /// 开始声音录入
        /// </summary>
        private void startRecord()
        {
            try
            {
                stopRecord();

                //初始化 声音输入类 
                SoundInRecorder = new WaveInRecorder(-1, fmt, this.OutLength, this.Timeouts, new BufferDoneEventHandler(Voice_Out));
            }
            catch
            {
                stopRecord();
                throw;
            }
        }


        /// <summary>
        /// 声音数据发送事件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="size"></param>
        private void Voice_Out(IntPtr data, int size)
        {
            try
            {
                if (SendSoundBuffer == null || SendSoundBuffer.Length < size) { SendSoundBuffer = new byte[size]; }
                System.Runtime.InteropServices.Marshal.Copy(data, SendSoundBuffer, 0, size);
                onSoundRecord(this, SendSoundBuffer);
            }
            catch
            {
            }
        }
        #endregion
        #endregion
        #region 关闭声音输出

        /// <summary>
        /// 关闭声音输出
        /// </summary>
        public void Stop()
        {
            stopRecord();
        }

        /// <summary>
        /// 停止声音录入
        /// </summary>
        private void stopRecord()
        {
            try
            {
                if (SoundInRecorder != null)
                {
                    SoundInRecorder.Dispose();
                }

                SoundInRecorder = null;
            }
            catch
            {
            }
        }
        #endregion


    }
}
