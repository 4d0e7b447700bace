using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Runtime.InteropServices;

namespace LanriZo.Net.Tcp
{
   /// <summary>
   /// Connects to a server or accepts one peer, and exchanges messages framed as a 4-byte length
   /// followed by that many payload bytes.
   /// </summary>
   public class ZenroTorTcpClass
   {
       private string _TempNetWorkId;
       private Socket _TcpServer;
       private Socket _TcpClient;
       public int _Port;

       public delegate void OnReceiveEventArgsHandler(object sender, byte[] recvByte);
       public delegate void OnConnectedEventArgsHandler(object sender, bool connected);
       public delegate void OnNetErrorEventArgsHandler(object sender, Exception errorinfo);
       public delegate void OnConnectCloseEventArgsHandler(object sender, EventArgs e);
       public event OnReceiveEventArgsHandler OnReceive;
       public event OnConnectedEventArgsHandler OnConnected;
       public event OnNetErrorEventArgsHandler OnNetError;
       public event OnConnectCloseEventArgsHandler OnConnectClose;
       private bool IsFinish = false;
       private int errorcount = 0;
       private const int ReceiveBufferSize = 65536;


       public ZenroTorTcpClass()
       {
           // Empty handlers keep every event non-null, so the class raises them without null
           // checks.
           OnConnected += new OnConnectedEventArgsHandler(ZenroTorTcpClass_OnConnected);
           OnConnectClose += new OnConnectCloseEventArgsHandler(ZenroTorTcpClass_OnConnectClose);
           OnNetError += new OnNetErrorEventArgsHandler(ZenroTorTcpClass_OnNetError);
           OnReceive += new OnReceiveEventArgsHandler(ZenroTorTcpClass_OnReceive);

       }

       private void ZenroTorTcpClass_OnReceive(object sender, byte[] recvByte)
       {
       }

       private void ZenroTorTcpClass_OnConnected(object sender, bool connected)
       {
       }

       private void ZenroTorTcpClass_OnNetError(object sender, Exception errorinfo)
       {
       }

       private void ZenroTorTcpClass_OnConnectClose(object sender, EventArgs e)
       {
       }


       private void DoSendFinish()
       {
           // IsFinish is never reset, so OnConnectClose fires at most once per instance.
           if (IsFinish == true) return;
           IsFinish = true;
           OnConnectClose(this, new EventArgs());
           Close();
       }
   

       #region 打开监听端口
       public bool OpenPort(int port)
       {
           try
           {
               _Port = port;
               IPEndPoint LocalEP = new IPEndPoint(IPAddress.Any, port);

               _TcpServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
               _TcpServer.Bind(LocalEP);
               // A backlog of 10 pending connections. Any failure, such as the port already being
               // bound, makes OpenPort return false.
               _TcpServer.Listen(10);
               WaitConnect();
               return true;
           }
           catch { }
           return false;
       }

       private void WaitConnect()
       {
           try
           {
               _TcpServer.BeginAccept(new AsyncCallback(WaitConnect_Callback), null);
           }
           catch { }
       }

       private void WaitConnect_Callback(IAsyncResult iar)
       {
           try
           {
               _TcpClient = _TcpServer.EndAccept( iar);
               UInt32 dummy = 0;

               // The three UInt32 values are on/off, idle time before the first probe (ms) and
               // interval between probes (ms). With these values probing starts after 6000 ms idle
               // and repeats every 6000 ms.
               byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];

               BitConverter.GetBytes((UInt32)1).CopyTo(inOptionValues, 0);
               BitConverter.GetBytes((UInt32)6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
               BitConverter.GetBytes((UInt32)6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);

               _TcpClient.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);

               // The peer's remote endpoint text is its connection identifier. It is sent as the
               // first framed message, and the connecting side waits for it in ConnectServer.
               _TempNetWorkId = _TcpClient.RemoteEndPoint.ToString();
               byte[] buffer = Encoding.UTF8.GetBytes(_TempNetWorkId);
               SendData(buffer);

               Recv_New_Head();
               OnConnected(this,true);
           }
           catch
           { }

       }

       #endregion

       #region 连接到服务器
       public bool ConnectServer(string serverip, int port)
       {
           try
           {
               string ipaddr = serverip;
               try
               {
                   // If resolution fails, the original string is kept and must parse as an IP
                   // address.
                   ipaddr = Dns.GetHostAddresses(serverip)[0].ToString();
               }
               catch
               { }
               IPEndPoint serverEP = null;
               try
               {
                   serverEP = new IPEndPoint(IPAddress.Parse(ipaddr), port);
               }
               catch
               {
                   return false;
               }

               _TcpClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

               ZenroTorNetConnectClass netConnect = new ZenroTorNetConnectClass();
               bool result = netConnect.BeginConnect(_TcpClient, serverEP);

               if (result)
               {
                   UInt32 dummy = 0;

                   byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];

                   BitConverter.GetBytes((UInt32)1).CopyTo(inOptionValues, 0);
                   BitConverter.GetBytes((UInt32)6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
                   BitConverter.GetBytes((UInt32)6000).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);

                   _TcpClient.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
                   Recv_New_Head();

               }

               // Polls up to 100 times at 100 ms, about 10 s in total, for the server's identifier
               // message. Success is reported only once that identifier has arrived.
               int i = 100;
               while (_TempNetWorkId == null)
               {
                   Thread.Sleep(100);
                   i--;
                   if (i == 0) break;
               }

           }
           catch { }
           OnConnected(this, _TempNetWorkId != null);
           return _TempNetWorkId !=null;
       }
       #endregion

       #region 关闭连接
       //关闭连接
       public void Close()
       {
           if (_TcpClient != null) _TcpClient.Close();

           if (_TcpServer != null) _TcpServer.Close();
       }

       #endregion

       #region 连接后的处理

      

       //设置TCP流式接收
       private void Recv_New_Head()
       {
           NetDataItemClass itemclass = new NetDataItemClass();

           Recv_Head(itemclass);
       }
       private void Recv_Head(NetDataItemClass netitemclass)
       {
           try
           {
               if (_TcpClient.Connected == false)
               {
                   DoSendFinish();
                   return;
               }

               // Reads continue from head_RecvLength, so a header split across several reads is
               // completed in place.
               _TcpClient.BeginReceive(netitemclass.head_byte, netitemclass.head_RecvLength, netitemclass.head_byte.Length - netitemclass.head_RecvLength, SocketFlags.None, new AsyncCallback(Recv_Head_CallBack), netitemclass);
           }
           catch
           {
               DoSendFinish();
           }
       }

       private void Recv_Head_CallBack(IAsyncResult ar)
       {
           try
           {
               NetDataItemClass itemclass = (NetDataItemClass)ar.AsyncState;
               int size = _TcpClient.EndReceive(ar);
               // A zero-byte read counts as an error. Six consecutive ones, 100 ms apart, end the
               // connection. Any non-empty read resets the shared counter.
               if (size == 0)
               {
                   errorcount++;
                   if (errorcount > 5)
                   {
                       DoSendFinish();
                       return;
                   }
                   Thread.Sleep(100);
                   Recv_Head(itemclass);
                   return;
               }
               errorcount = 0;
               itemclass.head_RecvLength += size;
               if (itemclass.head_RecvLength < itemclass.head_byte.Length)
               {
                   Recv_Head(itemclass);
                   return;
               }
               // The length uses machine byte order, the same order SendData writes it in. A
               // negative length makes the array allocation throw, which ends the connection.
               int bodylenth = BitConverter.ToInt32(itemclass.head_byte, 0);
               // The initial buffer is capped at 64 KiB and grows only as data actually arrives.
               itemclass.detail_byte = new byte[Math.Min(bodylenth, ReceiveBufferSize)];
               Recv_Detail(itemclass);

           }
           catch
           {
               DoSendFinish();
           }
       }

       private void Recv_Detail(NetDataItemClass netitemclass)
       {
           try
           {
               int bodylength = BitConverter.ToInt32(netitemclass.head_byte, 0);
               if (netitemclass.detail_RecvLength == netitemclass.detail_byte.Length && netitemclass.detail_RecvLength < bodylength)
               {
                   // The buffer doubles when full and is capped at the announced length. For
                   // 200000 bytes the sizes are 65536, 131072, then 200000. The long arithmetic
                   // keeps Length * 2 from overflowing int.
                   int newsize = (int)Math.Min(bodylength, (long)netitemclass.detail_byte.Length * 2);
                   Array.Resize(ref netitemclass.detail_byte, newsize);
               }
               _TcpClient.BeginReceive(netitemclass.detail_byte, netitemclass.detail_RecvLength, netitemclass.detail_byte.Length - netitemclass.detail_RecvLength, SocketFlags.None, new AsyncCallback(Recv_Detail_Callback), netitemclass);
           }
           catch
           {
               DoSendFinish();
           }
       }

       private void Recv_Detail_Callback(IAsyncResult ar)
       {
           try
           {
               NetDataItemClass itemclass = (NetDataItemClass)ar.AsyncState;
               int size = _TcpClient.EndReceive(ar);
               if (size == 0)
               {
                   errorcount++;
                   if (errorcount > 5)
                   {
                       DoSendFinish();
                       return;
                   }
                   Thread.Sleep(100);
                   Recv_Detail(itemclass);
                   return;
               }
               errorcount = 0;
               itemclass.detail_RecvLength += size;
               // The message is complete only when the announced length has been received, not
               // merely when the buffer is full.
               if (itemclass.detail_RecvLength < BitConverter.ToInt32(itemclass.head_byte, 0))
               {
                   Recv_Detail(itemclass);
                   return;
               }

               OnClientReceive_fun(itemclass.detail_byte);
           }
           catch
           {
               DoSendFinish();
           }
       }

       private void OnClientReceive_fun(byte[] allbytes)
       {
           try
           {
               if (allbytes == null)
               {
                   Recv_New_Head();
                   return;
               }
               // While no identifier is known, the first complete message is taken as the
               // identifier and is not passed to OnReceive. A listening instance sets it on
               // accept, so all its messages reach OnReceive.
               if (_TempNetWorkId == null)
               {
                  
                       _TempNetWorkId = Encoding.UTF8.GetString(allbytes, 0, allbytes.Length);
                       Recv_New_Head();
                       return;
                   
               }
               OnReceive(this, allbytes);
               Recv_New_Head();

           }
           catch
           {
               DoSendFinish();
           }
       }
       #endregion

       #region 发送数据包部分

       private bool SendData(object[] senddata)
       {
           return SendData(ObjectConvert.ObjectToBytes(senddata));
       }
       public bool SendData(byte[] send_byte)
       {
           try
           {
               // Locking the socket keeps frames from concurrent callers from interleaving their
               // BeginSend calls.
               lock (_TcpClient)
               {
                   byte[] headbyte = BitConverter.GetBytes(send_byte.Length);
                   // Frame layout: for a 5-byte payload, 4 length bytes plus 5 payload bytes gives
                   // a 9-byte frame.
                   byte[] sendbyte = new byte[headbyte.Length + send_byte.Length];
                   Array.Copy(headbyte, 0, sendbyte, 0, headbyte.Length);
                   Array.Copy(send_byte, 0, sendbyte, headbyte.Length, send_byte.Length);
                   _TcpClient.BeginSend(sendbyte, 0, sendbyte.Length, SocketFlags.None, new AsyncCallback(SendData_Callback), null);
               }
               return true;
           }
           catch
           {
               DoSendFinish();
           }
           return false;
       }

       private void SendData_Callback(IAsyncResult ar)
       {
           try
           {
               int size = _TcpClient.EndSend(ar);
           }
           catch { }
       }


       #endregion

   }

   /// <summary>
   /// Receive state for a single message. A new instance is made per message, so both counters
   /// start at zero.
   /// </summary>
   public class NetDataItemClass
   {
        public int head_RecvLength = 0;
        public byte[] head_byte = new byte[4];
        public byte[] detail_byte;
        public int detail_RecvLength = 0;
   }
}
