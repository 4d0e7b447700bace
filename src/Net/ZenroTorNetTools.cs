using System;
using System.Net;
using System.Net.Sockets;

namespace LanriZo
{
    /// <summary>
    /// 网络工具
    /// </summary>
    public static class ZenroTorNetTools
    {
        /// <summary>
        /// 获得本机一个空闲的端口号
        /// </summary>
        public static int GetNetNullPort()
        {
            Socket skt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                skt.Bind(new IPEndPoint(IPAddress.Any, 0));
                return ((IPEndPoint)skt.LocalEndPoint).Port;
            }
            finally
            {
                skt.Close();
            }
        }

        /// <summary>
        /// 获得绑定到指定端口的UdpClient，失败返回null
        /// </summary>
        public static UdpClient GetUdpClient(int port)
        {
            try
            {
                return new UdpClient(port);
            }
            catch
            {
                return null;
            }
        }
    }
}
