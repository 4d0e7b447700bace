using System;

namespace LanriZo.Sound
{
    #region 相关参数枚举
    /// <summary>
    /// 每秒采样率
    /// </summary>
    public enum CysabexSecond
    {
        P48000=48000,
        P44100=44100,
        P22050=22050,
        P11025=11025,
        P8000=8000
    }
    /// <summary>
    /// 采样位数
    /// </summary>
    public enum CysabexBits
    {
        Bits16=16,
        Bits8=8
    }
    /// <summary>
    /// 声道
    /// </summary>
    public enum CysabexChannels
    {
        Channels2=2,
        Channels1=1
    }
   
    /// <summary>
    /// Cysabex 的声音单记录格式.基础类 
    /// </summary>
    public enum WaveFormats
    { 
        Pcm=1, 
        Float=3
    }

    #endregion
    /// <summary>
    /// 输入数据处理委托
    /// </summary>
    public delegate void BufferFillEventHandler(IntPtr data, int size);
    public delegate void BufferDoneEventHandler(IntPtr data, int size);
}
