/*
 * Wraps one accepted TCP socket and exchanges length-prefixed messages on it: each message is a
 * 4-byte length from BitConverter, in the machine's byte order, followed by that many payload
 * bytes. Start records the remote endpoint as the ID, sends it to the peer as the first message,
 * then starts a receive chain. In that chain Recv_Head and Recv_Detail post BeginReceive calls,
 * and their callbacks call back into them until the socket closes. The buffers, offsets and
 * zero-read counter are shared across these callbacks, which relies on one receive being
 * outstanding at a time. Results and failures leave through the OnReceive, OnNetError and
 * OnConnectClose events.
 */
namespace LanriZo.Net.Tcp.Server {
using System;
using System.Data;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using LanriZo.Tools;

/*---ZenroTorTcpServerClientItemClass---*/
public class ZenroTorTcpServerClientItemClass
{

#region " 成员 "

    private string _id;   //客户端ID
    public object Obj_Sub;  //二次二发开发外连接
    public object Obj_Temp;  //临时开发的附属连接
    /// <summary>
    /// Must be set before Start, which returns false while it is null; SendData also locks on this
    /// object.
    /// </summary>
    public Socket PSocket;   //Socket
    public DateTime ConnectDateTime;  //连接时间
    private OnReceiveEventArgsHandler _onReceive;  //接收到一条消息
    private OnNetErrorEventArgsHandler _onNetError;  //网络错误
    private OnConnectCloseEventArgsHandler _onConnectClose;  //连接被关闭
    byte[] head_byte = new byte[4];  //头部
    int head_RecvLength;  //已接收头部的长度
    /// <summary>
    /// Starts at no more than detail_InitLength bytes and grows toward detail_length;
    /// detail_RecvLength is the write offset into it.
    /// </summary>
    byte[] detail_byte;  //内容
    int detail_RecvLength;  //已接收内容的长度
    int detail_length;  //头部指定的内容长度
    const int detail_InitLength = 4096;  //内容缓冲区的初始长度
    /// <summary>
    /// Counts consecutive zero-byte reads across both the header and body callbacks, and any read
    /// that returns data resets it; the sixth zero read in a row closes the connection.
    /// </summary>
    int errornum;  //错误连接次数

#endregion

#region " 属性 "

    //ID
    public string ID {
        get { return _id; }
    }

#endregion

#region " 构造函数 "

    public ZenroTorTcpServerClientItemClass()
    {
        // Binding empty private handlers keeps all three delegate fields non-null, so the Invoke
        // calls below need no null check even with no subscribers.
        _onConnectClose = new OnConnectCloseEventArgsHandler(this.ZenroTorTcpServerClientItemClass_OnConnectClose);
        _onNetError = new OnNetErrorEventArgsHandler(this.ZenroTorTcpServerClientItemClass_OnNetError);
        _onReceive = new OnReceiveEventArgsHandler(this.ZenroTorTcpServerClientItemClass_OnReceive);
    }

#endregion

#region " 启动服务 "

    public bool Start()
    {
        if (PSocket == null) {
            return false;
        }
        ConnectDateTime = DateTime.Now;
        // The ID is the remote endpoint's text, address plus port, so two sockets from the same
        // host differ by port.
        _id = PSocket.RemoteEndPoint.ToString();
        //启动接收，并发送ID
        Thread.Sleep(1000);
        byte[] Identify = System.Text.Encoding.UTF8.GetBytes(_id);
        // The send result is ignored; a failed send is reported through OnNetError and receiving
        // still starts.
        SendData(Identify);
        Recv_Head();
        return true;
    }

#endregion

#region " 事件区 "

    //接收到一条消息事件
    public delegate void OnReceiveEventArgsHandler(object sender, byte[] recvByte);
    //接收到一条消息事件
    public event OnReceiveEventArgsHandler OnReceive {
        // Synchronized makes add and remove lock on this instance, so concurrent subscriptions
        // cannot lose each other's Combine or Remove.
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onReceive = (OnReceiveEventArgsHandler)System.Delegate.Combine(this._onReceive, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onReceive = (OnReceiveEventArgsHandler)System.Delegate.Remove(this._onReceive, value);
        }
    }

    //网络错误事件
    public delegate void OnNetErrorEventArgsHandler(object sender, Exception errorinfo);
    //网络错误事件
    public event OnNetErrorEventArgsHandler OnNetError {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onNetError = (OnNetErrorEventArgsHandler)System.Delegate.Combine(this._onNetError, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onNetError = (OnNetErrorEventArgsHandler)System.Delegate.Remove(this._onNetError, value);
        }
    }

    //连接被关闭事件
    public delegate void OnConnectCloseEventArgsHandler(object sender, EventArgs e);
    //连接被关闭事件
    public event OnConnectCloseEventArgsHandler OnConnectClose {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onConnectClose = (OnConnectCloseEventArgsHandler)System.Delegate.Combine(this._onConnectClose, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onConnectClose = (OnConnectCloseEventArgsHandler)System.Delegate.Remove(this._onConnectClose, value);
        }
    }

#endregion

#region " 引发事件 "

    //连接被中断
    private void ZenroTorTcpServerClientItemClass_OnConnectClose(object sender, EventArgs e)
    {
    }

    //网络错误事件
    private void ZenroTorTcpServerClientItemClass_OnNetError(object sender, Exception errorinfo)
    {
    }

    //接收到一条信息
    private void ZenroTorTcpServerClientItemClass_OnReceive(object sender, byte[] recvByte)
    {
    }

#endregion

#region " 接收数据 "

    //先接收头
    private void Recv_Head()
    {
        try {
            if (PSocket.Connected == false) {
                Close();
                _onConnectClose.Invoke(this, new EventArgs());
                return;
            }
            // Clearing the body state before every header read means a retry after an error never
            // continues a half-filled body.
            detail_byte = null;
            detail_RecvLength = 0;
            // Asks only for the header bytes still missing, written from head_RecvLength on, so a
            // header split across segments is rebuilt in place.
            PSocket.BeginReceive(head_byte, head_RecvLength, head_byte.Length - head_RecvLength, SocketFlags.None, Recv_Head_CallBack, null);
        }
        catch (Exception ex) {
            NetError(ex);
            Close();
            _onConnectClose.Invoke(this, new EventArgs());
        }
    }

    //头接收完成
    private void Recv_Head_CallBack(IAsyncResult ar)
    {
        try {
            int iRead = this.PSocket.EndReceive(ar);
            head_RecvLength += iRead;
            //连接出错
            if (iRead == 0) {
                //若为0则说明连接被断开
                errornum += 1;
                // A zero-byte read leaves the offsets unchanged and is retried after 500 ms; the
                // sixth in a row closes the socket and posts no further read.
                Thread.Sleep(500);
                if (errornum > 5) {
                    Close();
                    _onConnectClose.Invoke(this, new EventArgs());
                    return;
                }
            }  //否则正常
            else {
                errornum = 0;
            }
            //长度不足时继续接收
            if (head_RecvLength < head_byte.Length) {
                // For example, after a 3-byte read only the last byte is requested.
                this.Recv_Head();
                return;
            }
            head_RecvLength = 0;
            detail_RecvLength = 0;
            int databyte = BitConverter.ToInt32(head_byte, 0);
            Array.Clear(head_byte, 0, head_byte.Length);
            // A negative length closes the connection without raising OnNetError.
            if (databyte < 0) {
                Close();
                _onConnectClose.Invoke(this, new EventArgs());
                return;
            }
            // A zero-length frame is delivered as an empty array and reading goes straight back to
            // the next header.
            if (databyte == 0) {
                OnReceive_fun(new byte[0]);
                this.Recv_Head();
                return;
            }
            //缓冲区随实际接收到的数据逐步增大，直到达到头部指定的长度
            detail_length = databyte;
            // A 10000-byte frame starts with a 4096-byte buffer, which Recv_Detail grows to 8192
            // and then to 10000; a 100-byte frame gets exactly 100.
            detail_byte = new byte[Math.Min(databyte, detail_InitLength)];
            Recv_Detail();
        }
        catch (Exception ex) {
            // The header read is restarted; if the socket is no longer connected, Recv_Head closes
            // it.
            NetError(ex);
            this.Recv_Head();
        }
    }

    //接收内容
    private void Recv_Detail()
    {
        try {
            if (detail_RecvLength == detail_byte.Length && detail_RecvLength < detail_length) {
                // The buffer grows only when it is full and bytes are still owed, doubling but
                // capped at detail_length, so its final length equals the frame length. The long
                // cast keeps the doubling from overflowing int.
                Array.Resize(ref detail_byte, (int)Math.Min(detail_length, (long)detail_byte.Length * 2));
            }
            // Requests only the free space in the current buffer, so a read never runs past this
            // frame into the next header.
            PSocket.BeginReceive(detail_byte, detail_RecvLength, detail_byte.Length - detail_RecvLength, SocketFlags.None, Recv_Detail_Callback, null);
        }
        catch (Exception ex) {
            NetError(ex);
            Close();
            _onConnectClose.Invoke(this, new EventArgs());
        }
    }

    //接收内容完成
    private void Recv_Detail_Callback(IAsyncResult ar)
    {
        try {
            int iread = this.PSocket.EndReceive(ar);
            detail_RecvLength += iread;
            //连接出错
            if (iread == 0) {
                errornum += 1;
                Thread.Sleep(500);
                if (errornum > 5) {
                    Close();
                    _onConnectClose.Invoke(this, new EventArgs());
                    return;
                }
            }
            else {
                errornum = 0;
            }
            if (detail_RecvLength < detail_length) {
                Recv_Detail();
                return;
            }
            // By now detail_byte.Length equals detail_length, so the copy is exactly the payload,
            // separate from the receive buffer.
            byte[] allbyte = new byte[detail_byte.Length];
            Array.Copy(detail_byte, 0, allbyte, 0, detail_byte.Length);
            OnReceive_fun(allbyte);
        }
        catch (Exception ex) {
            NetError(ex);
        }
        // This runs after both delivery and a caught error, so one bad body does not stop reading;
        // the close paths above return before it.
        Recv_Head();
    }

    //接收到一条消息
    private void OnReceive_fun(byte[] allbytes)
    {
        try {
            if (allbytes == null) {
                return;
            }
            // Handler exceptions are swallowed so a failing subscriber cannot break the receive
            // chain.
            _onReceive.Invoke(this, allbytes);
        }
        catch {
        }
    }

#endregion

#region " 发送数据 "

    /// <summary>
    /// Returns true once the send is started, not completed; completion errors come through
    /// SendData_Callback. A null socket or payload throws inside the try and returns false after
    /// OnNetError.
    /// </summary>
    public bool SendData(byte[] send_byte)
    {
        try {
            // Locking serializes concurrent callers' framing and BeginSend calls.
            lock (PSocket) {
                byte[] data_L = BitConverter.GetBytes(send_byte.Length);
                // A 5-byte payload becomes 9 bytes: the length 5 in four bytes, then the payload.
                byte[] allbyte = new byte[data_L.Length + send_byte.Length];
                //头
                Array.Copy(data_L, 0, allbyte, 0, data_L.Length);
                //内容
                Array.Copy(send_byte, 0, allbyte, data_L.Length, send_byte.Length);
                PSocket.BeginSend(allbyte, 0, allbyte.Length, SocketFlags.None, SendData_Callback, null);
            }
            return true;
        }
        catch (Exception ex) {
            NetError(ex);
            return false;
        }
    }

    private void SendData_Callback(IAsyncResult ar)
    {
        try {
            PSocket.EndSend(ar);
        }
        catch (Exception ex) {
            NetError(ex);
        }
    }

    private void NetError(Exception errorinfo)
    {
        _onNetError.Invoke(this, errorinfo);
    }

#endregion

#region " 关闭 "

    /// <summary>
    /// Exceptions from closing are swallowed, and Close does not raise OnConnectClose itself; the
    /// callers above raise it after calling Close.
    /// </summary>
    public void Close()
    {
        try {
            if (PSocket != null) {
                PSocket.Close();
            }
        }
        catch {
        }
    }

#endregion

}

}
