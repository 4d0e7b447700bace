/*
 * Serves one accepted TCP connection and frames every message in both directions as a 4-byte
 * length from BitConverter, in machine byte order, followed by that many bytes. Start takes the
 * remote endpoint text as the ID and sends it to the peer as the first framed message. It then
 * starts an asynchronous receive loop that alternates between reading the 4-byte header (Recv_Head
 * and its callback) and reading the body (Recv_Detail and its callback), with each callback
 * issuing the next BeginReceive. Both halves share the buffers, the counters and errornum, and
 * these are reset when a header completes. Subscribers get finished bodies, errors and disconnects
 * through OnReceive, OnNetError and OnConnectClose, and SendData frames outgoing bytes and sends
 * them asynchronously.
 */
using LanriZo;
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
/// <summary>
/// 协议如下： 数据为：封包长度（int 型）+数据
/// </summary>
namespace LanriZo.Net.Tcp.Server
{
    /// <summary>
    /// Tcp服务器上的客户端对象，此处会做数据封包处理
    /// </summary>
    public class ZenroTorTcpServerClientItemClass
    {

        /// <summary>
        /// 连接ID
        /// </summary>
        private string _id;
        /// <summary>
        /// 连接ID
        /// </summary>
        public string ID
        {
            // Stays null until Start runs, after which it holds PSocket.RemoteEndPoint as text.
            get { return _id; }
        }
        /// <summary>
        /// 随便存放对象
        /// </summary>
        public object Obj_Sub;
        //随便存放对象
        public object Obj_Temp;
        /// <summary>
        /// 网络对象
        /// </summary>
        /// 
        public Socket PSocket = null;
        /// <summary>
        /// 连接的时间
        /// </summary>
        public DateTime ConnectDateTime = DateTime.Now;
        /// <summary>
        /// 数据体
        /// </summary>
        /// <param name="sender">连接对象</param>
        /// <param name="recvByte">收到的字节</param>
        public delegate void OnReceiveEventArgsHandler(object sender, byte[] recvByte);
        /// <summary>
        /// 数据体
        /// </summary>
        private OnReceiveEventArgsHandler OnReceiveEventArgs;
        /// <summary>
        /// 数据体
        /// </summary>
        /// <param name="sender">连接对象</param>
        /// <param name="recvByte">收到的字节</param>
        public event OnReceiveEventArgsHandler OnReceive
        {
            add { OnReceiveEventArgs += value; }
            remove { OnReceiveEventArgs -= value; }
        }
        /// <summary>
        /// 网络报错
        /// </summary>
        /// <param name="sender">中断发生连接对象</param>
        /// <param name="errorinfo">报错内容</param>
        public delegate void OnNetErrorEventArgsHandler(object sender, Exception errorinfo);
        /// <summary>
        /// 网络报错
        /// </summary>
        private OnNetErrorEventArgsHandler OnNetErrorEventArgs;
        /// <summary>
        /// 网络报错
        /// </summary>
        /// <param name="sender">中断发生连接对象</param>
        /// <param name="errorinfo">报错内容</param>
        public event OnNetErrorEventArgsHandler OnNetError
        {
            add { OnNetErrorEventArgs += value; }
            remove { OnNetErrorEventArgs -= value; }
        }
        /// <summary>
        /// 连接中断
        /// </summary>
        /// <param name="sender">连接对象</param>
        /// <param name="e">EventArgs</param>
        public delegate void OnConnectCloseEventArgsHandler(object sender, EventArgs e);
        /// <summary>
        /// 连接中断
        /// </summary>
        private OnConnectCloseEventArgsHandler OnConnectCloseEventArgs;
        /// <summary>
        /// 连接中断
        /// </summary>
        /// <param name="sender">连接对象</param>
        /// <param name="e">EventArgs</param>
        public event OnConnectCloseEventArgsHandler OnConnectClose
        {
            add { OnConnectCloseEventArgs += value; }
            remove { OnConnectCloseEventArgs -= value; }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public ZenroTorTcpServerClientItemClass()
        {
            //注册
            OnConnectCloseEventArgs += new OnConnectCloseEventArgsHandler(ZenroTorTcpServerClientItemClass_OnConnectClose);
            // Each delegate field gets an empty handler here, so the private fields are never null
            // and the direct invocations elsewhere need no null check; subscribers added through
            // the events are combined with it.
            OnNetErrorEventArgs += new OnNetErrorEventArgsHandler(ZenroTorTcpServerClientItemClass_OnNetError);
            OnReceiveEventArgs += new OnReceiveEventArgsHandler(ZenroTorTcpServerClientItemClass_OnReceive);
        }
        /// <summary>
        /// 启动连接服务
        /// </summary>
        /// <returns>是否启动成功</returns>
        public bool Start()
        {
            // Without a socket nothing starts and ID stays null, so PSocket has to be set before
            // Start.
            if (PSocket == null)
            {
                return false;
            }
            ConnectDateTime = DateTime.Now;
            _id = PSocket.RemoteEndPoint.ToString();
            // Blocks the calling thread for one second before the ID is sent, and reception starts
            // only after that.
            Thread.Sleep(1000);
            //此处先发送连接ID给客户端
            byte[] idByte = Encoding.UTF8.GetBytes(_id);
            // The ID travels framed like any other message: the 4-byte length of its UTF-8 bytes,
            // then the bytes. Start returns true even if this send reports failure.
            SendData(idByte);

            // Starts the receive loop; from here each completion callback issues the next receive,
            // so the loop keeps itself going without further calls.
            Recv_Head();
            return true;
        }

        void ZenroTorTcpServerClientItemClass_OnConnectClose(object sender, EventArgs e)
        {
        }

        void ZenroTorTcpServerClientItemClass_OnNetError(object sender, Exception errorinfo)
        {
        }

        void ZenroTorTcpServerClientItemClass_OnReceive(object sender, byte[] recvByte)
        {
        }

        //---------------------------------
        //以下为接收部分代码
        //---------------------------------

        /// <summary>
        /// 接收头结构字节
        /// </summary>
        private byte[] head_byte = new byte[4];
        /// <summary>
        /// 接收头结构的字节数
        /// </summary>
        private int head_RecvLength = 0;

        /// <summary>
        /// 接收数据体字节
        /// </summary>
        private byte[] detail_byte = null;
        /// <summary>
        /// 接收数据体的字节数
        /// </summary>
        private int detail_RecvLength = 0;
        /// <summary>
        /// 头部指定的数据体长度
        /// </summary>
        private int detail_length = 0;
        /// <summary>
        /// Upper bound on the first body buffer. Larger bodies grow from this size by doubling, so
        /// a header that claims a huge length does not allocate it all before any body bytes
        /// arrive.
        /// </summary>
        private const int detail_InitLength = 4096;
        /// <summary>
        /// 接收头
        /// </summary>
        private void Recv_Head()
        {
            try
            {
                // A socket that is already reported as disconnected ends the connection here:
                // Close runs first, then OnConnectClose is raised.
                if (!PSocket.Connected)
                {
                    Close();
                    //中断连接
                    OnConnectCloseEventArgs(this, new EventArgs());
                    return;
                }
                //清空数据体缓存
                detail_byte = null;
                // Body state is cleared on every header read, so anything left from an interrupted
                // body is discarded.
                detail_RecvLength = 0;
                // Reads only the header bytes still missing, at the current offset. Example: if 3
                // of 4 bytes have arrived, this asks for 1 byte at offset 3.
                PSocket.BeginReceive(head_byte, head_RecvLength, head_byte.Length - head_RecvLength, SocketFlags.None, new AsyncCallback(Recv_Head_CallBack), null);
            }
            catch (Exception ex)
            {
                ////错误
                NetError(ex);
                // A failure to start the receive is treated as fatal: the error is reported first,
                // then the socket is closed, then OnConnectClose is raised.
                Close();
                //中断连接
                OnConnectCloseEventArgs(this, new EventArgs());
            }
        }

        /// <summary>
        /// 接收头--回调
        /// </summary>
        /// <param name="ar">BeginReceive返回的结果</param>
        private void Recv_Head_CallBack(IAsyncResult ar)
        {
            try
            {
                // len is added to the header count before the zero check, so a zero-byte read
                // changes nothing but the error streak.
                int len = PSocket.EndReceive(ar);
                this.head_RecvLength += len;
                if (len == 0)
                {
                    // errornum counts consecutive zero-byte reads across header and body. Each one
                    // costs a 500 ms sleep on the callback thread, and the sixth in a row
                    // (errornum 6 > 5) closes the connection.
                    errornum++;
                    Thread.Sleep(500);
                    if (errornum > 5)
                    {
                        Close();
                        //中断连接
                        OnConnectCloseEventArgs(this, new EventArgs());
                        return;
                    }
                }
                else
                {
                    // Any read that returns data resets the streak.
                    errornum = 0;
                }
                //---检查结构头字节数是否足够
                if (this.head_RecvLength < this.head_byte.Length)
                {
                    // Partial header: loop back for the rest, keeping head_RecvLength.
                    Recv_Head();
                    return;
                }

                //---头结构完整,清空头接收字节数
                head_RecvLength = 0;
                detail_RecvLength = 0;
                //---获取长度
                int length = BitConverter.ToInt32(this.head_byte, 0);
                // The header bytes are zeroed once decoded, so the next header starts from a clean
                // buffer.
                Array.Clear(this.head_byte, 0, this.head_byte.Length);

                // A negative length cannot be a body size, so the stream is treated as unusable
                // and the connection is closed.
                if (length < 0)
                {
                    Close();
                    //中断连接
                    OnConnectCloseEventArgs(this, new EventArgs());
                    return;
                }
                // A zero-length frame is delivered as an empty array, and no body read is made.
                if (length == 0)
                {
                    OnReceive_fun(new byte[0]);
                    Recv_Head();
                    return;
                }
                //缓冲区随实际接收到的数据逐步增大，直到达到头部指定的长度
                this.detail_length = length;
                // Example: a header of 10000 gives a 4096-byte buffer, which Recv_Detail later
                // grows to 8192 and then to 10000.
                this.detail_byte = new byte[Math.Min(length, detail_InitLength)];
                Recv_Detail();
            }
            catch (Exception ex)
            {
                // A failed header read is reported and the header read is retried rather than the
                // connection closed. If the socket is gone, Recv_Head's Connected check or its own
                // catch ends the connection.
                NetError(ex);
                Recv_Head();
            }
        }

        /// <summary>
        /// 接收数据体
        /// </summary>
        private void Recv_Detail()
        {
            try
            {
                // The buffer grows only when it is full and the header promised more bytes.
                // Doubling in long avoids int overflow before Math.Min caps the size at
                // detail_length, so the buffer never exceeds the announced size.
                if (detail_RecvLength == detail_byte.Length && detail_RecvLength < detail_length)
                {
                    Array.Resize(ref detail_byte, (int)Math.Min(detail_length, (long)detail_byte.Length * 2));
                }
                // Continues filling at detail_RecvLength and asks for no more than the free space
                // left in the current buffer.
                PSocket.BeginReceive(this.detail_byte, this.detail_RecvLength, this.detail_byte.Length - this.detail_RecvLength, SocketFlags.None, new AsyncCallback(Recv_Detail_Callback), null);
            }
            catch (Exception ex)
            {
                //错误
                NetError(ex);
                Close();
                //中断连接
                OnConnectCloseEventArgs(this, new EventArgs());
            }
        }

        /// <summary>
        /// 接收数据体--回调
        /// </summary>
        /// <param name="ar">BeginReceive返回的结果</param>
        private void Recv_Detail_Callback(IAsyncResult ar)
        {
            try
            {
                int len = PSocket.EndReceive(ar);
                detail_RecvLength += len;

                // Same zero-read counting as the header callback, sharing errornum with it.
                if (len == 0)
                {
                    errornum++;
                    Thread.Sleep(500);
                    if (errornum > 5)
                    {
                        Close();
                        //中断连接
                        OnConnectCloseEventArgs(this, new EventArgs());
                        return;
                    }
                }
                else
                {
                    errornum = 0;
                }

                //---检查结构数据体字节数是否足够
                if (detail_RecvLength < detail_length)
                {
                    // Body incomplete: Recv_Detail grows the buffer if it is full, then issues the
                    // next read.
                    Recv_Detail();
                    return;
                }
                //---数据体完整
                byte[] b = new byte[detail_byte.Length];
                // When the body is complete, the buffer length equals detail_length, so the copy
                // is exactly the body. Subscribers get their own array, separate from detail_byte,
                // which Recv_Head drops next.
                Array.Copy(detail_byte, 0, b, 0, detail_byte.Length);
                OnReceive_fun(b);

            }
            catch (Exception ex)
            {
                // On an error the partial body is dropped: Recv_Head below resets the body state
                // and starts a fresh header read.
                NetError(ex);
            }

            // Reached after a complete body or after an error, and returns the loop to the header
            // step.
            Recv_Head();

        }
        /// <summary>
        /// 触发收到数据函数
        /// </summary>
        /// <param name="allbytes">接收到的总数据</param>
        private void OnReceive_fun(byte[] allbytes)
        {
            try
            {
                // Only null is ignored; an empty array from a zero-length frame is still
                // delivered.
                if (allbytes == null)
                {
                    return;
                }
                // Subscriber exceptions are swallowed, so a failing handler cannot stop the
                // receive loop, which carries on after this returns.
                OnReceiveEventArgs(this, allbytes);
            }
            catch { }
        }

        //---------------------------------
        //以上为接收部分代码
        //---------------------------------

        //---------------------------------
        //以下为发送部分代码
        //---------------------------------

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="send_byte">数据字节</param>
        public bool SendData(byte[] send_byte)
        {
            try
            {
                // Locking on the socket keeps concurrent SendData calls from interleaving their
                // framing and BeginSend. A null PSocket makes lock throw, which lands in the catch
                // and returns false.
                lock (PSocket)
                {
                    // The length is written in machine byte order and matches the ToInt32 decoding
                    // in Recv_Head_CallBack on a machine of the same byte order. Example: 5 bytes
                    // of data become a 9-byte frame.
                    byte[] lengthBytes = BitConverter.GetBytes(send_byte.Length);
                    byte[] leng_datalen = new byte[lengthBytes.Length + send_byte.Length];
                    Array.Copy(lengthBytes, 0, leng_datalen, 0, lengthBytes.Length);
                    Array.Copy(send_byte, 0, leng_datalen, lengthBytes.Length, send_byte.Length);
                    PSocket.BeginSend(leng_datalen, 0, leng_datalen.Length, SocketFlags.None, new AsyncCallback(SendData_Callback), null);

                }
                // True means the send was queued, not delivered; a later failure is reported only
                // through OnNetError from SendData_Callback.
                return true;
            }
            catch (Exception ex)
            {
                //错误
                NetError(ex);
            }
            return false;
        }

        /// <summary>
        /// 发送数据回调
        /// </summary>
        /// <param name="ar">BeginSend返回的结果</param>
        private void SendData_Callback(IAsyncResult ar)
        {
            try
            {
                PSocket.EndSend(ar);

            }
            catch (Exception ex)
            {
                //错误
                NetError(ex);
            }
        }

        /// <summary>
        /// 当前连接的错误委托
        /// </summary>
        /// <param name="errorinfo">错误信息</param>
        private void NetError(Exception errorinfo)
        {
            // The field is never null because of the constructor's empty handler, so this raises
            // OnNetError directly; subscriber exceptions are not caught here.
            OnNetErrorEventArgs(this, errorinfo);
        }

        /// <summary>
        /// 结束当前连接
        /// </summary>
        public void Close()
        {
            try
            {
                // Close does not raise OnConnectClose itself; the receive code raises it after
                // calling Close.
                if (PSocket != null)
                {
                    // Disconnect has its own catch so that Close still runs when Disconnect
                    // throws.
                    try { PSocket.Disconnect(false); }
                    catch { }
                    PSocket.Close();
                }
            }
            catch { }
        }
        /// <summary>
        /// Shared by both receive callbacks; see the zero-byte handling in Recv_Head_CallBack.
        /// </summary>
        private int errornum = 0;
    }
}
