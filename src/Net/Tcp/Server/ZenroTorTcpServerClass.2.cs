using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;

namespace LanriZo.Net.Tcp.Server
{
    /// <summary>
    /// Tcp服务端控件
    /// </summary>
    public class ZenroTorTcpServerClass
    {
        private System.Net.Sockets.Socket _Skt;

        private int _service_port = 0;

        public List<ZenroTorTcpServerClientItemClass> ClientList = new List<ZenroTorTcpServerClientItemClass>();

        public ZenroTorTcpServerClass(int service_port)
        {
            _service_port = service_port;
            SetSocketInfo(AddressFamily.InterNetwork);
        }

        public ZenroTorTcpServerClass(AddressFamily Ipversion, int service_port)
        {
            _service_port = service_port;
            SetSocketInfo(Ipversion);
        }

        private void SetSocketInfo(System.Net.Sockets.AddressFamily Ipversion)
        {
            _Skt = new System.Net.Sockets.Socket(Ipversion, SocketType.Stream, ProtocolType.Tcp);

            OnConnectClose += new OnConnectCloseEventArgsHandler(ZenroTorTcpServerClass_OnConnectClose);
            OnConnected += new OnConnectedEventArgsHandler(ZenroTorTcpServerClass_OnConnected);
            OnNetError += new OnNetErrorEventArgsHandler(ZenroTorTcpServerClass_OnNetError);
            OnReceive += new OnReceiveEventArgsHandler(ZenroTorTcpServerClass_OnReceive);
        }
        #region 异常事件

        public delegate void OnConnectCloseEventArgsHandler(object sender, EventArgs e);
        public delegate void OnConnectedEventArgsHandler(object sender, bool connected);
        public delegate void OnNetErrorEventArgsHandler(object sender, Exception errorinfo);
        public delegate void OnReceiveEventArgsHandler(object sender, byte[] recvByte);

        private OnReceiveEventArgsHandler onReceive;

        public event OnReceiveEventArgsHandler OnReceive
        {
            add
            {
                lock (this) { onReceive += value; }
            }
            remove
            {
                lock (this) { onReceive -= value; }
            }
        }

        private OnConnectedEventArgsHandler onConnected;

        public event OnConnectedEventArgsHandler OnConnected
        {
            add
            {
                lock (this) { onConnected += value; }
            }
            remove
            {
                lock (this) { onConnected -= value; }
            }
        }

        private OnNetErrorEventArgsHandler onNetError;

        public event OnNetErrorEventArgsHandler OnNetError
        {
            add
            {
                lock (this) { onNetError += value; }
            }
            remove
            {
                lock (this) { onNetError -= value; }
            }
        }

        private OnConnectCloseEventArgsHandler onConnectClose;

        public event OnConnectCloseEventArgsHandler OnConnectClose
        {
            add
            {
                lock (this) { onConnectClose += value; }
            }
            remove
            {
                lock (this) { onConnectClose -= value; }
            }
        }

        #endregion

        #region 事件函数

        /// <summary>
        /// 连接关闭的处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ZenroTorTcpServerClass_OnConnectClose(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 正常连接处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="connected"></param>
        private void ZenroTorTcpServerClass_OnConnected(Object sender, bool connected)
        {
        }

        /// <summary>
        /// 网络错误
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="errorinfo"></param>
        private void ZenroTorTcpServerClass_OnNetError(Object sender, Exception errorinfo)
        {
        }

        /// <summary>
        /// 服务器有信息传过来
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvByte"></param>
        private void ZenroTorTcpServerClass_OnReceive(Object sender, byte[] recvByte)
        {
        }
        #endregion

        #region 启动服务

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <returns></returns>
        public bool StartService()
        {
            return StartService(new IPEndPoint(IPAddress.Any, _service_port));
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="ipend"></param>
        /// <returns></returns>
        public bool StartService(IPEndPoint ipend)
        {
            try
            {

                _Skt.Bind(ipend);

                _Skt.Listen(2000000);

                WaitConnect();

                return true;
            }
            catch
            {
            }
            return false;
        }

        private void WaitConnect()
        {
            try
            {
                _Skt.BeginAccept(new AsyncCallback(WaitConnect_Callback), null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 有新的客户端来连接
        /// </summary>
        /// <param name="ar"></param>
        private void WaitConnect_Callback(IAsyncResult ar)
        {
            try
            {
                ZenroTorTcpServerClientItemClass client = new ZenroTorTcpServerClientItemClass();
                client.PSocket = _Skt.EndAccept(ar);

                WaitConnect();

                lock (ClientList)
                {
                    ClientList.Add(client);
                }

                //设置心跳
                UInt32 dummy = 0;

                byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];

                BitConverter.GetBytes(1).CopyTo(inOptionValues, 0);

                BitConverter.GetBytes(6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy));

                BitConverter.GetBytes(6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);


                client.PSocket.IOControl(System.Net.Sockets.IOControlCode.KeepAliveValues, inOptionValues, null);

                client.OnReceive += new ZenroTorTcpServerClientItemClass.OnReceiveEventArgsHandler(client_OnReceive);
                client.OnNetError += new ZenroTorTcpServerClientItemClass.OnNetErrorEventArgsHandler(client_OnNetError);
                client.OnConnectClose += new ZenroTorTcpServerClientItemClass.OnConnectCloseEventArgsHandler(client_OnConnectClose);
                client.Start();
                //通知连接上了
                onConnected(client, client.PSocket.Connected);
            }
            catch
            {
                WaitConnect();
            }


        }
        #endregion
        #region 客户端相关函数

        /// <summary>
        /// 返回客户端有数据过来
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void client_OnReceive(object sender, byte[] recvByte)
        {
            this.onReceive.Invoke(sender, recvByte);
        }

        private void OnReceive_fun(Object data)
        {
            try
            {
                byte[] bt = data as byte[];
                onReceive.Invoke(this, bt);
            }
            catch
            {
            }
        }

        private void client_OnNetError(object sender, Exception errorinfo)
        {
            onNetError(sender, errorinfo);
        }

        /// <summary>
        /// 客户端 Socket关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void client_OnConnectClose(object sender, EventArgs e)
        {
            try
            {
                ZenroTorTcpServerClientItemClass client = sender as ZenroTorTcpServerClientItemClass;
                if (client == null) return;

                lock (ClientList)
                {
                    ClientList.Remove(client);
                }

                onConnectClose(sender, e);
            }
            catch
            {
            }

        }
        #endregion
        #region 发送数据

        /// <summary>
        /// 发送给所有的客户端
        /// </summary>
        /// <param name="sendbyte"></param>
        /// <returns></returns>
        public void SendDataToAll(byte[] sendbyte)
        {
            try
            {
                if (sendbyte == null) { return; }

                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass sstsci in ClientList)
                    {
                        sstsci.SendData(sendbyte);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 发送给特定终端
        /// </summary>
        /// <param name="sendbyte"></param>
        /// <param name="toId"></param>
        /// <returns></returns>
        public bool SendDataTo(byte[] sendbyte, string toId)
        {
            try
            {
                if (sendbyte == null) { return false; }
                ZenroTorTcpServerClientItemClass sstsci = GetClientItem(toId);
                if (sstsci == null) { return false; }
                return sstsci.SendData(sendbyte);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// 发送信息给指定终端
        /// </summary>
        /// <param name="sendbyte"></param>
        /// <param name="toId"></param>
        /// <returns></returns>
        public void SendDataTo(byte[] sendbyte, List<string> toIdList)
        {
            try
            {
                if (sendbyte == null) { return; }

                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass sstsci in ClientList)
                    {
                        if (toIdList.Contains(sstsci.ID))
                        {
                            sstsci.SendData(sendbyte);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        #endregion

        #region 得到指定的客户端

        /// <summary>
        /// 得到指定的客户端
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ZenroTorTcpServerClientItemClass GetClientItem(string id)
        {
            try
            {
                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass client in ClientList)
                    {
                        if (client.ID == id)
                        {
                            return client;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        #endregion

        #region 关闭Tcp服务

        /// <summary>
        /// 关闭Tcp服务
        /// </summary>
        public void CloseService()
        {
            try
            {
                //第一种关闭方式
                Queue<ZenroTorTcpServerClientItemClass> qsstsci = new Queue<ZenroTorTcpServerClientItemClass>();
                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass client in ClientList)
                    {
                        qsstsci.Enqueue(client);
                    }
                }
                while (qsstsci.Count > 0)
                {
                    ZenroTorTcpServerClientItemClass tcpextemp = qsstsci.Dequeue();
                    tcpextemp.Close();
                }
            }
            catch
            {
            }

            //第二种关闭方式
            _Skt.Close();
        }

        #endregion
    }
}
