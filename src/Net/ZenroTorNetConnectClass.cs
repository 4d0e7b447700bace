using System;
using System.Net;
using System.Net.Sockets;

namespace LanriZo
{
    /// <summary>
    /// Socket连接辅助类
    /// </summary>
    public class ZenroTorNetConnectClass
    {
        /// <summary>
        /// 连接到远程主机，返回是否已连接
        /// </summary>
        public bool BeginConnect(Socket skt, IPEndPoint ipend)
        {
            try
            {
                IAsyncResult iar = skt.BeginConnect(ipend, null, null);
                skt.EndConnect(iar);
            }
            catch
            {
            }
            return skt.Connected;
        }

        /// <summary>
        /// 在指定秒数内连接到远程主机，超时或失败返回false
        /// </summary>
        public bool Connect(Socket skt, IPEndPoint ipend, int seconds)
        {
            try
            {
                IAsyncResult iar = skt.BeginConnect(ipend, null, null);
                if (!iar.AsyncWaitHandle.WaitOne(seconds * 1000))
                {
                    skt.Close();
                    return false;
                }
                skt.EndConnect(iar);
            }
            catch
            {
            }
            return skt.Connected;
        }
    }
}
