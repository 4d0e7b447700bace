using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;


namespace LanriZo.Net.Tcp.Client
{
    /// <summary>
    /// TCP 客户端类
    /// </summary>
    public class ZenroTorTcpClientClass
    {
        private string id = null;

        public string ID
        {
            get { return id; }
        }

        private bool _IsConnected = false;

        public bool IsConnected
        {
            get { return _IsConnected; }
        }

        private System.Net.Sockets.Socket _Skt;

        public System.Net.Sockets.Socket PSocket
        {
            get { return _Skt; }
        }

        #region 构造函数

        public ZenroTorTcpClientClass()
        {
            SetSocketInfo(AddressFamily.InterNetwork);
        }

        public ZenroTorTcpClientClass(AddressFamily Ipversion)
        {
            SetSocketInfo(Ipversion);
        }
        private System.Net.Sockets.AddressFamily _Ipversion = System.Net.Sockets.AddressFamily.InterNetwork;
        //IPv4 或 IPv6

        private void SetSocketInfo(System.Net.Sockets.AddressFamily Ipversion)
        {
            _Ipversion = Ipversion;//IPv4 或者IPv6
            _Skt = new Socket(_Ipversion, SocketType.Stream, ProtocolType.Tcp);

            OnConnectClose += new OnConnectCloseEventArgsHandler(ZenroTorTcpClientClass_OnConnectClose);
            OnConnected += new OnConnectedEventArgsHandler(ZenroTorTcpClientClass_OnConnected);
            OnNetError += new OnNetErrorEventArgsHandler(ZenroTorTcpClientClass_OnNetError);
            OnReceive += new OnReceiveEventArgsHandler(ZenroTorTcpClientClass_OnReceive);
        }

        #endregion

        #region 事件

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
        private void ZenroTorTcpClientClass_OnConnectClose(Object sender, EventArgs e)
        {
            id = null;
            _IsConnected = false;
        }

        /// <summary>
        /// 客户端连接成功
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ZenroTorTcpClientClass_OnConnected(Object sender, bool connected)
        {
            _IsConnected = true;
        }

        /// <summary>
        /// 网络错误
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="errorinfo"></param>
        private void ZenroTorTcpClientClass_OnNetError(Object sender, Exception errorinfo)
        {
        }

        /// <summary>
        /// 服务器有信息传过来
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="recvByte"></param>
        private void ZenroTorTcpClientClass_OnReceive(Object sender, byte[] recvByte)
        {
        }

        #endregion

        #region 连接到服务器

        /// <summary>
        /// 连接到服务器
        /// </summary>
        /// <param name="serverip">服务器地址</param>
        /// <param name="port">端口</param>
        /// <returns></returns>
        public bool ConnectToServer(string serverip, int port)
        {
            IPAddress ip = null;
            try
            {
                ip = IPAddress.Parse(serverip);
            }
            catch
            {
                return false;
            }
            return ConnectToServer(new IPEndPoint(ip, port));
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ipend"></param>
        /// <returns></returns>
        public bool ConnectToServer(IPEndPoint ipend)
        {
            ZenroTorNetConnectClass nc = new ZenroTorNetConnectClass();
            bool bConnect = nc.Connect(_Skt, ipend, 5);

            if (bConnect)
            {
                //设置心跳
                UInt32 dummy = 0;

                byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];

                BitConverter.GetBytes(1).CopyTo(inOptionValues, 0);

                BitConverter.GetBytes(6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy));

                BitConverter.GetBytes(6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);


                _Skt.IOControl(System.Net.Sockets.IOControlCode.KeepAliveValues, inOptionValues, null);

                StartReceive();
            }
            else
            {
                return false;
            }

            int sum = 100;
            //等待获取终端 ID
            while (!_IsConnected)
            {
                Thread.Sleep(100);
                sum--;
                if (sum == 0) { break; }
            }

            return _IsConnected;
        }

        /// <summary>
        /// 开始接收
        /// </summary>
        /// <returns></returns>
        public bool StartReceive()
        {
            if (_Skt == null) { return false; }
            Recv_Head();
            return true;
        }

        #endregion

        #region 接收数据



        /// <summary>
        /// 要接收数据包的头 4个字节
        /// </summary>
        private byte[] head_byte =new byte[4];
        private int head_RecvLength = 0;

        /// <summary>
        /// 主体字节
        /// </summary>
        private byte[] detail_byte;
        private int detail_RecvLength = 0;

        /// <summary>
        /// 主体字节总长度
        /// </summary>
        private int detail_Length = 0;

        /// <summary>
        /// 主体缓冲区初始大小
        /// </summary>
        private const int detail_InitialBufferSize = 65536;

        /// <summary>
        /// 接收数据值为0次数
        /// </summary>
        private int errornum = 0;     

        /// <summary>
        /// 接收数据
        /// </summary>
        private void Recv_Head()
        {
            try
            {
                if (_Skt.Connected == false)
                {
                    Close();
                    onConnectClose.Invoke(this, new EventArgs());
                    return;
                }
                detail_byte = null;
                detail_RecvLength = 0;
                _Skt.BeginReceive(head_byte, head_RecvLength, head_byte.Length - head_RecvLength, SocketFlags.None, new AsyncCallback(Recv_Head_CallBack), null);
            }
            catch (Exception e)
            {
                NetError(e);
                Close();
                onConnectClose.Invoke(this, new EventArgs());
            }
        }

        private void Recv_Head_CallBack(IAsyncResult ar)
        {
            try
            {
                int recvbytenum = _Skt.EndReceive(ar);
                head_RecvLength += recvbytenum;
                if (recvbytenum == 0)
                {
                    errornum++;
                    Thread.Sleep(500);
                    if (errornum > 5)
                    {
                        Close();
                        onConnectClose.Invoke(this, new EventArgs());
                        return;
                    }
                }
                else { errornum = 0; }

                if (head_RecvLength < head_byte.Length)
                {
                    Recv_Head();
                    return;
                }

                head_RecvLength = 0;
                detail_RecvLength = 0;

                int datalength = BitConverter.ToInt32(head_byte, 0);
                Array.Clear(head_byte, 0, head_byte.Length);

                if (datalength < 0)
                {
                    Close();
                    onConnectClose.Invoke(this, new EventArgs());
                    return;
                }
                if (datalength == 0)
                {
                    OnReceive_fun(new byte[0]);
                    Recv_Head();
                    return;
                }

                detail_Length = datalength;
                detail_byte = new byte[Math.Min(datalength, detail_InitialBufferSize)];
                Recv_Detail();

            }
            catch (Exception e)
            {
                NetError(e); Recv_Head();
            }
        }

        private void Recv_Detail()
        {
            try
            {
                if (detail_RecvLength == detail_byte.Length && detail_RecvLength < detail_Length)
                {
                    int newSize = (int)Math.Min(detail_Length, (long)detail_byte.Length * 2);
                    Array.Resize(ref detail_byte, newSize);
                }
                _Skt.BeginReceive(detail_byte, detail_RecvLength, detail_byte.Length - detail_RecvLength, SocketFlags.None, new AsyncCallback(Recv_Detail_Callback), null);
            }
            catch (Exception e)
            {
                NetError(e);
                Close();
                onConnectClose.Invoke(this, new EventArgs());
            }
        }

        private void Recv_Detail_Callback(IAsyncResult ar)
        {

            try
            {
                int recvbytenum = _Skt.EndReceive(ar);
                detail_RecvLength += recvbytenum;
                if (recvbytenum == 0)
                {
                    errornum++;
                    Thread.Sleep(500);
                    if (errornum > 5)
                    {
                        Close();
                        onConnectClose.Invoke(this, new EventArgs());
                        return;
                    }
                }
                else { errornum = 0; }

                if (detail_RecvLength < detail_Length)
                {
                    Recv_Detail();
                    return;
                }

                byte[] detail_byteTemp = new byte[detail_byte.Length];
                Array.Copy(detail_byte, 0, detail_byteTemp, 0, detail_byte.Length);

                OnReceive_fun(detail_byteTemp);

            }
            catch (Exception e)
            {
                NetError(e);
            }

            Recv_Head();
        }

        /// <summary>
        /// 回调函数
        /// </summary>
        /// <param name="allbytes"></param>
        private void OnReceive_fun(byte[] allbytes)
        {
            try
            {
                if (allbytes == null) { return; }
                if (id == null)
                {
                    id = System.Text.Encoding.UTF8.GetString(allbytes, 0, allbytes.Length);
                    onConnected(this, _Skt.Connected);//验证成功
                }
                else
                {
                    onReceive(this, allbytes);
                }
            }
            catch (Exception e)
            {
                NetError(e);
            }
        }
        private void _OnReceive_fun(Object data)
        {
            try
            {
                byte[] bt = data as byte[];
                onReceive(this, bt);
            }
            catch
            {
            }
        }
        #endregion

        #region 发送数据

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="send_byte"></param>
        /// <returns></returns>
        public bool SendData(byte[] send_byte)
        {
            try
            {
                lock (_Skt)
                {
                    byte[] headcount = BitConverter.GetBytes(send_byte.Length);
                    byte[] SendAfterData = new byte[headcount.Length + send_byte.Length];
                    Array.Copy(headcount, 0, SendAfterData, 0, headcount.Length);
                    Array.Copy(send_byte, 0, SendAfterData, headcount.Length, send_byte.Length);

                    _Skt.BeginSend(SendAfterData, 0, SendAfterData.Length, SocketFlags.None, new System.AsyncCallback(SendData_Callback), null);
                }
                return true;
            }
            catch (Exception e)
            {
                NetError(e);
            }
            return false;
        }

        private void SendData_Callback(IAsyncResult ar)
        {
            try
            {
                _Skt.EndSend(ar);
            }
            catch (Exception e)
            {
                NetError(e);
            }
        }

        #endregion

        #region 检测连接是否有效

        /// <summary>
        /// 检测链路是否可用
        /// </summary>
        /// <returns></returns>
        public bool TestConnected()
        {
            try
            {
                lock (_Skt)
                {
                    byte[] send_data_temp = new byte[1];
                    _Skt.Send(send_data_temp, 0, send_data_temp.Length, SocketFlags.OutOfBand);
                }
                return true;
            }
            catch
            {
            }
            return false;
        }



        #endregion

        #region 网络错误


        private void NetError(Exception errorinfo)
        {
            onNetError(this, errorinfo);
        }

        #endregion

        #region 关闭

        public void Close()
        {
            try
            {
                if (_Skt != null)
                {
                    _Skt.Close();
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
