/*
 * Implements a TCP client that exchanges length-prefixed messages. Each message is a 4-byte length
 * made with BitConverter, followed by that many payload bytes. After a connect, an asynchronous
 * loop alternates between Recv_Head and Recv_Detail, and finished messages go to OnReceive_fun.
 * The first message received is taken as this client's id: it sets ID, raises OnConnected and so
 * sets IsConnected, and ConnectToServer waits for it. Later messages are raised through OnReceive.
 * Receive failures close the socket and raise OnConnectClose, which clears the id and the
 * connected flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Net;
using System.Security.Cryptography;

namespace LanriZo.Net.Tcp.Client
{
    /// <summary>
    /// Tcp客户端类
    /// </summary>
    public class ZenroTorTcpClientClass
    {
        #region 属性
        #region ID
        /// <summary>
        /// Null until the first framed message arrives. It is then set from that message's UTF-8
        /// text, and it is reset to null whenever OnConnectClose is raised.
        /// </summary>
        private String id;
        /// <summary>
        /// 获取Id
        /// </summary>
        public String ID
        {
            get { return id; }
        }
        #endregion

        #region 连接状态
        /// <summary>
        /// Set to true only by the internal OnConnected handler, that is after the id message
        /// arrives, not when the socket itself connects.
        /// </summary>
        private Boolean _IsConnected = false;
        /// <summary>
        /// 获取连接状态
        /// </summary>
        public Boolean IsConnected
        {
            get { return _IsConnected; }
        }
        #endregion



        #region Ip版本
        private AddressFamily _Ipversion = AddressFamily.InterNetwork;
        #endregion

        #region Socket对象
        private System.Net.Sockets.Socket _Skt;
        /// <summary>
        /// 获取Socket对象
        /// </summary>
        public System.Net.Sockets.Socket PSocket
        {
            get { return _Skt; }
        }
        #endregion
        #endregion



        #region 构造函数
        /// <summary>
        /// 默认构造函数，使用Ipv4
        /// </summary>
        public ZenroTorTcpClientClass()
        {
            //设置SocketAddressFamily为InterNetwork(IPv4)   
            SetSocketInfo(System.Net.Sockets.AddressFamily.InterNetwork);
        }
        /// <summary>
        /// 构造函数，可指定Ip版本号
        /// </summary>
        /// <param name="Ipversion">Ip版本号</param>
        public ZenroTorTcpClientClass(AddressFamily Ipversion)
        {
            SetSocketInfo(Ipversion);
        }

        //初始化Socket对象
        private void SetSocketInfo(System.Net.Sockets.AddressFamily Ipversion)
        {
            _Ipversion = Ipversion;
            // SetSocketInfo runs only from the constructors, so after Close this instance has no
            // open socket for a new connection.
            _Skt = new Socket(_Ipversion, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            // The private handlers are attached first, so the backing delegates are never null
            // when the code later calls them directly without a null check. These handlers also
            // run before any handler added from outside.
            OnConnectClose += new OnConnectCloseEventArgsHandler(ZenroTorTcpClientClass_OnConnectClose);
            OnConnected += new OnConnectedEventArgsHandler(ZenroTorTcpClientClass_OnConnected);
            OnNetError += new OnNetErrorEventArgsHandler(ZenroTorTcpClientClass_OnNetError);
            OnReceive += new OnReceiveEventArgsHandler(ZenroTorTcpClientClass_OnReceive);
        }

        #endregion

        #region 事件
        #region OnReceive  接到数据后触发
        /// <summary>
        /// 接到数据后触发的委托
        /// </summary>
        /// <param name="sender">Id</param>
        /// <param name="recvByte">接到的Byte数组数据</param>
        public delegate void OnReceiveEventArgsHandler(object sender, byte[] recvByte);
        private OnReceiveEventArgsHandler _OnReceive;
        public event OnReceiveEventArgsHandler OnReceive
        {
            // Synchronized accessors lock the instance, so subscribing from several threads does
            // not lose handlers.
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
        /// <param name="sender"></param>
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

        #region OnConnectClose 连接被服务器端关闭后触发
        /// <summary>
        /// 连接关闭委托
        /// </summary>
        /// <param name="sender">Id</param>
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
        /// <summary>
        /// Resetting the id means the next message received after a close would again be treated as
        /// an id.
        /// </summary>
        void ZenroTorTcpClientClass_OnConnectClose(object sender, EventArgs e)
        {
            id = null;
            _IsConnected = false;
        }
        void ZenroTorTcpClientClass_OnConnected(object sender, bool connected)
        {
            _IsConnected = true;
        }
        void ZenroTorTcpClientClass_OnNetError(object sender, Exception errorinfo)
        {
        }
        void ZenroTorTcpClientClass_OnReceive(object sender, byte[] recvByte)
        {
        }

        #endregion
        #endregion


        //Head_4Bytes:接下来争取接受到的信息长度，Data:根据Head指定去Recv接收到的真正的传送数据

        #region 网络连接方法
        /// <summary>
        /// 使用TCP连接服务器
        /// </summary>
        /// <param name="serverip">服务器IP</param>
        /// <param name="port">服务器端口</param>
        /// <returns>是否正确连接服务器</returns>
        public Boolean ConnectToServer(String serverip, int port)
        {
            IPAddress _IPAddress = null;
            try
            {
                // An unparsable address returns false without raising OnNetError.
                _IPAddress = IPAddress.Parse(serverip);
            }
            catch
            {
                return false;
            }
            return ConnectToServer(new IPEndPoint(_IPAddress, port));
        }

        /// <summary>
        /// 使用TCP连接服务器
        /// </summary>
        /// <param name="ipend">服务器Ip和端口</param>
        /// <returns>是否正确连接服务器</returns>
        public Boolean ConnectToServer(System.Net.IPEndPoint ipend)
        {
            ZenroTorNetConnectClass netConnect = new ZenroTorNetConnectClass();
            // Only a successful Connect goes on to set keepalive and start receiving; otherwise
            // the method returns false at once.
            Boolean ret = netConnect.Connect(_Skt, ipend, 3);
            if (ret == true)
            {
                uint dummy = 0;
                // The buffer holds three 32-bit values in the Windows keepalive layout: an on/off
                // flag, the idle time before probes in milliseconds, and the probe interval in
                // milliseconds. Here that is 1, 6000 and 6000.
                byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];

                BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);
                BitConverter.GetBytes((uint)6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy));//开启keepalive后6秒没有数据进行通讯
                BitConverter.GetBytes((uint)6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);//以6秒的间隔发送ACK以确认网络是否连接正常

                try
                {
                    // Failure to set keepalive is ignored, and the connection goes on without it.
                    _Skt.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
                }
                catch { }

                ret = StartReceive();
            }
            else return false;

            // Polls up to 100 times at 100 ms, about 10 seconds, for the server's id message. If
            // none arrives the method returns false, even though the socket is connected and the
            // receive loop keeps running.
            int l = 100;
            while (_IsConnected == false)
            {
                System.Threading.Thread.Sleep(100);//等待服务器返回连接成功信息

                l--;
                if (l == 0)
                    break;
            }
            return _IsConnected;
        }

        /// <summary>
        /// 侦听服务器端数据,当数据到达后触发OnReceive事件
        /// </summary>
        /// <returns>是否连接</returns>
        public Boolean StartReceive()
        {
            // Returns true as soon as the first header read is posted, not when data arrives.
            if (_Skt == null)
                return false;

            Recv_Head();


            return true;
        }
        #endregion

        #region 网络接收发送相关方法
        #region 接收方法
        #region 接收头部数据
        /// <summary>
        /// head_byte collects the 4-byte length prefix across partial reads, with head_RecvLength
        /// as the fill offset. errornum counts consecutive zero-byte reads in both the header and
        /// the body phases.
        /// </summary>
        byte[] head_byte = new byte[4];
        int head_RecvLength = 0;
        int errornum = 0;
        private void Recv_Head()
        {
            try
            {
                // A socket that is no longer connected ends the loop here. This is how a closed
                // connection, including one from Close, is turned into OnConnectClose.
                if (_Skt.Connected == false)
                {
                    Close();
                    _OnConnectClose(this, new EventArgs());//触发连接已经关闭事件
                    return;
                }

                // Clears the previous body so each message starts with empty detail state.
                detail_byte = null;
                detail_RecvLength = 0;
                // Asks only for the header bytes still missing, so a header split over several
                // reads is finished in place.
                _Skt.BeginReceive(head_byte, head_RecvLength, head_byte.Length - head_RecvLength, System.Net.Sockets.SocketFlags.None, new AsyncCallback(Recv_Head_CallBack), null);
            }
            catch (Exception e)
            {
                NetError(e);//触发网络合理错误事件
                Close();
                _OnConnectClose(this, new EventArgs());
            }

        }
        //接收头部数据回调函数
        private void Recv_Head_CallBack(IAsyncResult ar)
        {
            try
            {
                int RecvLength = _Skt.EndReceive(ar);
                head_RecvLength += RecvLength;
                // A zero-byte read pauses 500 ms. On the sixth in a row, errornum becomes 6, which
                // is over 5, so the connection is closed. Any non-empty read resets the count.
                if (RecvLength == 0)
                {
                    errornum++;
                    System.Threading.Thread.Sleep(500);
                    if (errornum > 5)
                    {
                        Close();

                        _OnConnectClose(this, new EventArgs());
                        return;
                    }
                }
                else
                    errornum = 0;


                // The header is not complete yet, so another read is posted for the rest.
                if (head_RecvLength < head_byte.Length)
                {
                    Recv_Head();
                    return;
                }

                head_RecvLength = 0;

                detail_RecvLength = 0;
                // Decoded in host byte order. On little-endian machines the bytes 10 00 00 00 give
                // 10. The header is then cleared for the next message.
                int dataLength = BitConverter.ToInt32(head_byte, 0);
                Array.Clear(head_byte, 0, head_byte.Length);

                // A negative length cannot be framed, so the connection is closed.
                if (dataLength < 0)
                {
                    Close();

                    _OnConnectClose(this, new EventArgs());
                    return;
                }
                // A zero-length message is delivered as an empty array without a body read. If it
                // is the first message, the id becomes an empty string.
                if (dataLength == 0)
                {
                    OnReceive_fun(new byte[0]);
                    Recv_Head();
                    return;
                }

                //缓冲区随实际接收到的数据逐步增大，直到达到头部指定的长度
                detail_length = dataLength;
                // The body buffer starts at the message length or 4096 bytes, whichever is
                // smaller, and Recv_Detail enlarges it as it fills.
                detail_byte = new byte[Math.Min(dataLength, detail_InitLength)];

                Recv_Detail();
                //接收头部后面的详细数据
                return;
            }
            catch (Exception e)
            {
                NetError(e);
            }
            // After a caught exception the loop posts another header read. If the socket has died,
            // Recv_Head's Connected check then closes it.
            Recv_Head();
        }
        #endregion

        #region 接收真正数据
        /// <summary>
        /// detail_byte is the growing body buffer, detail_RecvLength the bytes filled so far, and
        /// detail_length the total from the header.
        /// </summary>
        byte[] detail_byte;
        int detail_RecvLength = 0;
        int detail_length = 0;
        private const int detail_InitLength = 4096;
        private void Recv_Detail()
        {
            try
            {
                // When the buffer is full but the message is not, the size doubles, capped at the
                // message length. Example: a length of 10000 grows 4096 → 8192 → 10000. The long
                // cast keeps the doubling from overflowing int.
                if (detail_RecvLength == detail_byte.Length && detail_RecvLength < detail_length)
                {
                    Array.Resize(ref detail_byte, (int)Math.Min(detail_length, (long)detail_byte.Length * 2));
                }
                // Reads only into free buffer space, so a read never takes bytes past the current
                // buffer, and the buffer never grows past the declared length.
                _Skt.BeginReceive(
                    detail_byte,
                    detail_RecvLength,
                    detail_byte.Length - detail_RecvLength,
                    System.Net.Sockets.SocketFlags.None,
                    new AsyncCallback(Recv_Detail_Callback),
                    null);
            }
            catch (Exception e)
            {
                NetError(e);//网络合理错误触发
                Close();
                _OnConnectClose(this, new EventArgs());
            }
        }

        //接收真正数据回调函数
        private void Recv_Detail_Callback(IAsyncResult ar)
        {
            try
            {
                int RecvLength = _Skt.EndReceive(ar);
                detail_RecvLength += RecvLength;
                if (RecvLength == 0)
                {
                    errornum++;
                    System.Threading.Thread.Sleep(500);
                    if (errornum > 5)
                    {
                        Close();

                        _OnConnectClose(this, new EventArgs());
                        return;
                    }
                }
                else
                    errornum = 0;

                // The body is incomplete, so Recv_Detail posts another read and grows the buffer
                // if needed.
                if (detail_RecvLength < detail_length)
                {
                    Recv_Detail();
                    return;
                }

                // The buffer only reaches detail_length when it is full, so this copy is exactly
                // the message length. Handlers get their own array, separate from the buffer that
                // the next message clears.
                byte[] temp_byte = new byte[detail_byte.Length];
                Array.Copy(detail_byte, 0, temp_byte, 0, detail_byte.Length);

                OnReceive_fun(temp_byte);

            }
            catch (Exception e)
            {
                NetError(e);//触发网络合理错误
            }
            // Each completed or failed body read goes back to reading the next header.
            Recv_Head();
        }

        #region 触发接受到服务器端数据事件
        /// <summary>
        /// Routes one complete message. While the id is null, the message becomes the id and raises
        /// OnConnected with the socket's connected state, and it is not passed to OnReceive.
        /// Handler exceptions are reported through OnNetError.
        /// </summary>
        private void OnReceive_fun(byte[] allbytes)
        {
            try
            {
                if (allbytes == null)
                    return;
                //首先触发接收Id连接事件
                if (id == null)
                {
                    id = Encoding.UTF8.GetString(allbytes, 0, allbytes.Length);
                    _OnConnected(this, _Skt.Connected);
                    //触发连接服务器成功事件
                    return;
                }

                //处理真正接收的数据
                //真实接收的数据为allbytes
                _OnReceive(this, allbytes);
            }
            catch (Exception e)
            {
                NetError(e);
            }
        }
        private void _OnReceive_fun(object data)
        {
            try
            {
                byte[] temp_byte = data as byte[];
                _OnReceive(this, temp_byte);
            }
            catch { }
        }
        #endregion

        #endregion
        #endregion

        #region 发送数据方法
        /// <summary>
        /// 向服务器发送数据
        /// </summary>
        /// <param name="send_byte">发送的Byte数组数据</param>
        /// <returns></returns>
        public Boolean SendData(byte[] send_byte)
        {
            byte[] partOne_byte;
            byte[] all_byte;
            try
            {
                lock (this._Skt)
                {
                    // Builds one frame as a 4-byte length followed by the payload; a 3-byte
                    // payload gives a 7-byte frame. The lock on the socket keeps frame building
                    // and BeginSend apart from other senders and from TestConnected.
                    partOne_byte = BitConverter.GetBytes(send_byte.Length);
                    all_byte = new Byte[partOne_byte.Length + send_byte.Length];
                    Array.Copy(partOne_byte, 0, all_byte, 0, partOne_byte.Length);
                    Array.Copy(send_byte, 0, all_byte, partOne_byte.Length, send_byte.Length);

                    _Skt.BeginSend(all_byte, 0, all_byte.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(SendData_Callback), null);
                }

            }
            catch (Exception e)
            {
                NetError(e);
                return false;
            }
            // True means only that the send was queued. Errors at completion arrive through
            // OnNetError from SendData_Callback. A null array throws inside the try, which raises
            // OnNetError and returns false.
            return true;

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
                return;
            }
        }
        #endregion
        #region 检测与已连接的服务器回复响应
        /// <summary>
        /// 检测与已连接的服务器回复响应
        /// </summary>
        /// <returns></returns>
        public Boolean TestConnected()
        {
            byte[] tempBuffer;
            try
            {
                lock (this._Skt)
                {
                    tempBuffer = new byte[1];
                    // Sends one out-of-band byte synchronously under the same lock as SendData.
                    // The result only tells whether Send threw.
                    _Skt.Send(tempBuffer, 0, tempBuffer.Length, System.Net.Sockets.SocketFlags.OutOfBand);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion

        #region 触发网络合理错误函数
        /// <summary>
        /// Handlers run on whichever thread hit the error, often a socket callback thread.
        /// </summary>
        private void NetError(Exception errorinfo)
        {
            _OnNetError(this, errorinfo);//网络合理错误触发
        }
        #endregion

        #region 关闭网络连接
        public void Close()
        {
            try
            {
                if (_Skt != null)
                {
                    // Disconnect errors are ignored so the socket is still closed. Close does not
                    // raise OnConnectClose or clear ID or IsConnected itself; the callers in the
                    // receive loop do that.
                    try { _Skt.Disconnect(false); }
                    catch { }
                    _Skt.Close();
                }
            }
            catch
            {
            }

        }
        #endregion
        #endregion
    }
}
