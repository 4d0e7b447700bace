/*
 * Implements a TCP server that accepts clients asynchronously and wraps each socket in a
 * ZenroTorTcpServerClientItemClass kept in ClientList. The events of each client are forwarded as
 * this server's own events, with the client as sender. When a client closes, it is removed from
 * the list. Data can be sent to every client, to one client by ID, or to a list of IDs, and
 * CloseService shuts down all clients and then the listener.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace LanriZo.Net.Tcp.Server
{
    /// <summary>
    /// Tcp服务器类
    /// </summary>
    public class ZenroTorTcpServerClass
    {
        #region 属性
        /// <summary>
        /// 获取设置套接字
        /// </summary>
        private System.Net.Sockets.Socket _Skt;

        /// <summary>
        /// 连接到服务器的Client列表
        /// </summary>
        public List<ZenroTorTcpServerClientItemClass> ClientList = new List<ZenroTorTcpServerClientItemClass>();

        /// <summary>
        /// 获取服务器服务端口
        /// </summary>
        private int _service_port;
        #endregion        

        #region 构造函数
        /// <summary>
        /// 指定端口号进行初始化，使用ipv4
        /// </summary>
        /// <param name="service_port">指定的ipv4端口号</param>
        public ZenroTorTcpServerClass(int service_port)
        {
            _service_port = service_port;
            //设置SocketAddressFamily为InterNetwork(IPv4)  
            SetSocketInfo(System.Net.Sockets.AddressFamily.InterNetwork);
        }

        /// <summary>
        /// 可指定Ip版本号与服务器端口的构造函数
        /// </summary>
        /// <param name="Ipversion">Ip版本号</param>
        /// <param name="service_port">端口号</param>
        public ZenroTorTcpServerClass(System.Net.Sockets.AddressFamily Ipversion, int service_port)
        {
            _service_port = service_port;
            SetSocketInfo(Ipversion);
        }

        /// <summary>
        /// 初始化Socket对象
        /// </summary>
        /// <param name="Ipversion">Ip版本号</param>
        private void SetSocketInfo(System.Net.Sockets.AddressFamily Ipversion)
        {
            // As in the client, the private handlers attached here keep the backing delegates
            // non-null when they are called directly.
            _Skt = new Socket(Ipversion, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            OnConnectClose += new OnConnectCloseEventArgsHandler(ZenroTorTcpServerClass_OnConnectClose);
            OnConnected += new OnConnectedEventArgsHandler(ZenroTorTcpServerClass_OnConnected);
            OnNetError += new OnNetErrorEventArgsHandler(ZenroTorTcpServerClass_OnNetError);
            OnReceive += new OnReceiveEventArgsHandler(ZenroTorTcpServerClass_OnReceive);
        }
        #endregion

        #region 事件
        #region OnReceive  接到数据后触发
        /// <summary>
        /// 接到数据后触发的委托
        /// </summary>
        /// <param name="sender">Tcp客户端</param>
        /// <param name="recvByte">接到的Byte数组数据</param>
        public delegate void OnReceiveEventArgsHandler(object sender, byte[] recvByte);
        private OnReceiveEventArgsHandler _OnReceive;
        public event OnReceiveEventArgsHandler OnReceive
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _OnReceive += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _OnReceive -= value; }
        }
        #endregion

        #region OnConnected  成功连接服务器后触发
        public delegate void OnConnectedEventArgsHandler(object sender, bool connected);
        private OnConnectedEventArgsHandler _OnConnected;
        public event OnConnectedEventArgsHandler OnConnected
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _OnConnected += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _OnConnected -= value; }
        }
        #endregion

        #region OnNetError  网络发生错误触发
        /// <summary>
        /// 网络异常委托
        /// </summary>
        /// <param name="sender">Tcp客户端</param>
        /// <param name="errorinfo">错误信息</param>
        public delegate void OnNetErrorEventArgsHandler(object sender, Exception errorinfo);
        private OnNetErrorEventArgsHandler _OnNetError;
        public event OnNetErrorEventArgsHandler OnNetError
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _OnNetError += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _OnNetError -= value; }
        }
        #endregion

        #region OnConnectClose 连接被关闭后触发
        /// <summary>
        /// 连接关闭委托
        /// </summary>
        /// <param name="sender">Tcp客户端</param>
        /// <param name="e"></param>
        public delegate void OnConnectCloseEventArgsHandler(object sender, System.EventArgs e);
        private OnConnectCloseEventArgsHandler _OnConnectClose;
        public event OnConnectCloseEventArgsHandler OnConnectClose
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _OnConnectClose += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _OnConnectClose -= value; }
        }
        #endregion

        #region 事件响应辅助函数
        void ZenroTorTcpServerClass_OnConnectClose(object sender, EventArgs e)
        {
        }
        void ZenroTorTcpServerClass_OnConnected(object sender, bool connected)
        {
        }
        void ZenroTorTcpServerClass_OnNetError(object sender, Exception errorinfo)
        {
        }
        void ZenroTorTcpServerClass_OnReceive(object sender, byte[] recvByte)
        {
        }
        #endregion        
        #endregion






        #region 建立网络服务，等待客户端连接
        #region 开启服务
        public bool StartService()
        {
            // IPAddress.Any binds the port on all local IPv4 interfaces.
            return StartService(new IPEndPoint(IPAddress.Any, _service_port));
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="ipend">指定服务器IP和端口</param>
        /// <returns>执行结果</returns>
        public bool StartService(IPEndPoint ipend)
        {
            try
            {
                //设置服务器端口和IP
                _Skt.Bind(ipend);
                //指定缓冲队列量
                _Skt.Listen(2000000);

                //开始等待客户机连接
                WaitConnect();

                // True means bind, listen and the first accept post succeeded. Any exception, such
                // as a port already in use, returns false.
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 等待Accept函数捕获到客户机的Socket.Connect()连接请求
        /// 该函数中使用了异步接收函数BeginAccept 访问完成后执行回调函数WaitConnect_Callback()
        /// </summary>
        private void WaitConnect()
        {
            try
            {
                // If BeginAccept throws, the exception is swallowed and no further accept is
                // pending.
                _Skt.BeginAccept(new AsyncCallback(WaitConnect_Callback), null);
            }
            catch { }
        }

        /// <summary>
        /// BeginAccept方法执行后反馈给服务器的回调函数
        /// </summary>
        /// <param name="ar"></param>
        private void WaitConnect_Callback(IAsyncResult ar)
        {
            try
            {
                // The client goes into ClientList before its events are wired and before Start is
                // called.
                ZenroTorTcpServerClientItemClass client = new ZenroTorTcpServerClientItemClass();

                client.PSocket = _Skt.EndAccept(ar);

                lock (ClientList)
                {
                    ClientList.Add(client);
                }

                // The next accept is posted before this client is set up, so other clients can
                // connect meanwhile.
                WaitConnect();

                // Same three-value keepalive layout as the client uses: enabled, 6000 ms idle,
                // 6000 ms interval. A failure to set it is ignored.
                uint dummy = 0;
                byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3];

                BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);
                BitConverter.GetBytes((uint)6000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy));//开启keepalive后6秒没有数据进行通讯
                BitConverter.GetBytes((uint)6000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 2);//以6秒的间隔发送ACK以确认网络是否连接正常

                try
                {
                    client.PSocket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
                }
                catch { }

                // Handlers are attached before Start is called. OnConnected is then raised with
                // the client object as sender.
                client.OnReceive += new ZenroTorTcpServerClientItemClass.OnReceiveEventArgsHandler(client_OnReceive);
                client.OnNetError += new ZenroTorTcpServerClientItemClass.OnNetErrorEventArgsHandler(client_OnNetError);
                client.OnConnectClose += new ZenroTorTcpServerClientItemClass.OnConnectCloseEventArgsHandler(client_OnConnectClose);
                client.Start();
                _OnConnected(client, client.PSocket.Connected);
            }
            catch { WaitConnect(); }
        }

        /// <summary>
        /// 处理接收到一个客户机的数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvByte"></param>
        private void client_OnReceive(object sender, byte[] recvByte)
        {
            //触发服务器接收客户器数据事件
            _OnReceive(sender, recvByte);

        }
        private void OnReceive_fun(object data)
        {
            try
            {
                byte[] temp_byte = data as byte[];
                _OnReceive(this, temp_byte);
            }
            catch { }
        }
        private void client_OnNetError(object sender, Exception errorinfo)
        {
            _OnNetError(sender, errorinfo);
        }
        /// <summary>
        /// Senders that are not client items are ignored. Otherwise the client is removed under the
        /// list lock before OnConnectClose is raised, so handlers no longer find it in ClientList
        /// or through GetClientItem.
        /// </summary>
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
                _OnConnectClose(sender, e);
            }
            catch { }
        }
        #endregion

        #endregion





        #region 发送数据
        #region SendToAll发送数据给所有在线Client客户机
        /// <summary>
        /// 发送数据给所有在线Client
        /// </summary>
        /// <param name="sendbyte">发送的Byte数组数据</param>
        /// <returns></returns>
        public void SendDataToAll(byte[] sendbyte)
        {
            // Null data sends nothing. The list lock is held for the whole loop, and an exception
            // from any SendData ends the loop for the rest of the clients.
            try
            {
                if (sendbyte == null) return;
                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass item in ClientList)
                    {
                        item.SendData(sendbyte);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// 发送数据给制定Client
        /// </summary>
        /// <param name="sendbyte">发送的byte数组数据</param>
        /// <param name="toId">制定Client的Id</param>
        /// <returns></returns>
        public Boolean SendDataTo(byte[] sendbyte, String toId)
        {
            // Returns false for null data, an unknown ID or an exception; otherwise it returns the
            // client's own SendData result.
            try
            {
                if (sendbyte == null) return false;
                ZenroTorTcpServerClientItemClass item =GetClientItem(toId);
                if (item == null) return false;

                return item.SendData(sendbyte);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 发送数据给指定Id列表指定的Client
        /// </summary>
        /// <param name="sendbyte">发送的byte数组数据</param>
        /// <param name="toIdList">制定Client的Id列表</param>
        /// <returns></returns>
        public void SendDataTo(byte[] sendbyte, List<String> toIdList)
        {
            try
            {
                if (sendbyte == null) return;
                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass item in ClientList)
                    {
                        // IDs are matched with string equality. A null toIdList throws inside the
                        // try, so nothing is sent.
                        if (toIdList.Contains(item.ID))
                        {
                            item.SendData(sendbyte);
                        }
                    }
                }
            }
            catch { }
        }
        #endregion
        #endregion





        #region 获取指定Client对象

        /// <summary>
        /// 根据Client的Id获取相应的Client对象
        /// </summary>
        /// <param name="id">Client的Id</param>
        /// <returns>连接客户端的Client对象</returns>
        public ZenroTorTcpServerClientItemClass GetClientItem(String id)
        {
            // Linear search under the list lock that returns the first client whose ID equals id,
            // or null if none matches.
            try
            {
                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass item in ClientList)
                    {
                        if (item.ID == id) return item;
                    }
                }
            }
            catch { }
            return null;
        }
        #endregion

        #region 服务器关闭所有服务
        public void CloseService()
        {
            try
            {
                // Clients are copied into a queue and the list is cleared under the lock, and the
                // clients are closed only after that. Removals from ClientList during the closes
                // therefore cannot disturb the loop.
                Queue<ZenroTorTcpServerClientItemClass> tempq = new Queue<ZenroTorTcpServerClientItemClass>();
                lock (ClientList)
                {
                    foreach (ZenroTorTcpServerClientItemClass item in ClientList)
                    {
                        tempq.Enqueue(item);
                    }
                    ClientList.Clear();
                }
                while (tempq.Count > 0)
                {
                    tempq.Dequeue().Close();
                }
            }
            catch { }
            // The listener is closed even if closing a client threw.
            _Skt.Close();
        }
        #endregion
    }
}
