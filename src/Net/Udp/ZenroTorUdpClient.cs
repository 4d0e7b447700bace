/*
 * Sends and receives byte messages over UDP, with a stop-and-wait acknowledgement for each chunk.
 * A constructor binds the UdpClient, either to a free port or to the one given. SendData splits a
 * message into serialized ZenroTorUdpDataItemClass chunks of SendDataLength bytes that share one
 * GUID id, and it waits for a single byte 1 from the destination after each chunk before sending
 * the next. StartService runs a background thread that treats a lone byte 1 as an acknowledgement
 * for the waiting sender, replies with that byte to each chunk it can deserialize, and groups
 * chunks by id in RecvDataList until one message completes and OnRecvData is raised. Without that
 * thread, the sender reads acknowledgements from the socket itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
namespace LanriZo.Net.Udp
{
    /// <summary>
    /// Udp的客户端对象
    /// </summary>
    public class ZenroTorUdpClient
    {
        /// <summary>
        /// 接收数据后的委托
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="Recvdata"></param>
        public delegate void OnRecvDataEventArgsHandler(object sender, ZenroTorUdpDataClass Recvdata);
        private OnRecvDataEventArgsHandler OnRecvDataEventArgs;
        /// <summary>
        /// 接收数据后的委托
        /// </summary>
        public event OnRecvDataEventArgsHandler OnRecvData
        {
            add { OnRecvDataEventArgs += value; }
            remove { OnRecvDataEventArgs -= value; }
        }

        //委托定义
        /// <summary>
        /// 发送数据完成后的委托
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="Senddata"></param>
        public delegate void OnSendFinishEventArgsHandler(object sender, CysabexUdpSendData Senddata);
        private OnSendFinishEventArgsHandler OnSendFinishEventArgs;
        /// <summary>
        /// 发送数据完成后的委托
        /// </summary>
        public event OnSendFinishEventArgsHandler OnSendFinish
        {
            add { OnSendFinishEventArgs += value; }
            remove { OnSendFinishEventArgs -= value; }
        }
        /// <summary>
        /// 发送异常委托
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="Senddata"></param>
        public delegate void OnSendErrorEventArgsHandler(object sender, CysabexUdpSendData Senddata);
        private OnSendErrorEventArgsHandler OnSendErrorEventArgs;
        /// <summary>
        /// 发送异常委托
        /// </summary>
        public event OnSendErrorEventArgsHandler OnSendError
        {
            add { OnSendErrorEventArgs += value; }
            remove { OnSendErrorEventArgs -= value; }
        }
        /// <summary>
        /// 接收数据异常委托
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ex"></param>
        public delegate void OnReceiveErrorEventArgsHandler(object sender, Exception ex);
        private OnReceiveErrorEventArgsHandler OnReceiveErrorEventArgs;
        /// <summary>
        /// 接收数据异常委托
        /// </summary>
        public event OnReceiveErrorEventArgsHandler OnReceiveError
        {
            add { OnReceiveErrorEventArgs += value; }
            remove { OnReceiveErrorEventArgs -= value; }
        }

        /// <summary>
        /// 百分比包长--Byte
        /// </summary>
        private int _SendDataLength = 1024;
        /// <summary>
        /// 每次发信的长度
        /// </summary>
        public int SendDataLength
        {
            // Chunk payload size in bytes, used by GetSendDataList; it has to be positive, because
            // zero makes the division there throw.
            get { return _SendDataLength; }
            set { _SendDataLength = value; }
        }

        /// <summary>
        /// 数据Client
        /// </summary>
        public UdpClient _UdpClient;
        //端口号
        private int _port;
        /// <summary>
        /// 端口号
        /// </summary>
        public int Port
        {
            get
            {
                return _port;
            }
        }
        //表示端口是否开启
        private bool _IsOpenPort = false;
        /// <summary>
        /// 表示端口是否开启
        /// </summary>
        public bool IsOpenPort
        {
            get
            {
                return _IsOpenPort;
            }
        }

        //最后收到的队列
        private List<ZenroTorUdpDataClass> RecvDataList = new List<ZenroTorUdpDataClass>();

        //接放队列的线程
        private Thread RecvThread;
        //接收线程运行时，发送方等待的到达提示及其来源
        private AutoResetEvent OkayEvent = new AutoResetEvent(false);
        /// <summary>
        /// Endpoint that the current send expects acknowledgements from; SendData_Fun writes it and
        /// the receive thread reads it.
        /// </summary>
        private IPEndPoint OkayFrom;
        /// <summary>
        /// 构造函数
        /// </summary>
        public ZenroTorUdpClient()
        {
            //注册
            OnRecvDataEventArgs += new OnRecvDataEventArgsHandler(ZenroTorUdpClient_OnRecvData);
            // Empty handlers keep the private delegate fields non-null, so the direct invocations
            // below need no null check.
            OnSendErrorEventArgs += new OnSendErrorEventArgsHandler(ZenroTorUdpClient_OnSendError);
            OnSendFinishEventArgs += new OnSendFinishEventArgsHandler(ZenroTorUdpClient_OnSendFinish);
            OnReceiveErrorEventArgs += new OnReceiveErrorEventArgsHandler(ZenroTorUdpClient_OnReceiveError);
            // Binds to a free port. The result is not returned, so IsOpenPort is the only way to
            // learn whether the bind worked.
            OpenPort();

        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="port">指定端口号开启</param>
        public ZenroTorUdpClient(int port)
        {
            //注册
            OnRecvDataEventArgs += new OnRecvDataEventArgsHandler(ZenroTorUdpClient_OnRecvData);
            OnSendErrorEventArgs += new OnSendErrorEventArgsHandler(ZenroTorUdpClient_OnSendError);
            OnSendFinishEventArgs += new OnSendFinishEventArgsHandler(ZenroTorUdpClient_OnSendFinish);
            OnReceiveErrorEventArgs += new OnReceiveErrorEventArgsHandler(ZenroTorUdpClient_OnReceiveError);
            // Binds to the given port; a failure leaves IsOpenPort false, and StartService then
            // refuses to start.
            OpenPort(port);
        }

        void ZenroTorUdpClient_OnRecvData(object sender, ZenroTorUdpDataClass Sdata)
        {

        }

        void ZenroTorUdpClient_OnSendError(object sender, CysabexUdpSendData Senddata)
        {
        }

        void ZenroTorUdpClient_OnSendFinish(object sender, CysabexUdpSendData Senddata)
        {
        }

        void ZenroTorUdpClient_OnReceiveError(object sender, Exception ex)
        {
        }
        /// <summary>
        /// 指定空余端口开启
        /// </summary>
        /// <returns></returns>
        private bool OpenPort()
        {
            // ZenroTorNetTools supplies the port number, which is then bound like any explicit
            // port.
            int port = ZenroTorNetTools.GetNetNullPort();
            return OpenPort(port);
        }
        /// <summary>
        /// 指定端口开启UDP
        /// </summary>
        /// <param name="port">端口号</param>
        /// <returns>成功启动，返回ture。</returns>
        private bool OpenPort(int port)
        {
            // A null result from the helper means the bind failed: the port stays closed and Port
            // keeps its previous value.
            _UdpClient = ZenroTorNetTools.GetUdpClient(port);
            if (_UdpClient != null)
            {
                // Caps each blocking Send at 1500 ms; a send that times out throws, and the send
                // loop counts that as a failed attempt.
                _UdpClient.Client.SendTimeout = 1500;
                _IsOpenPort = true;
                _port = port;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 创建一个UDP通道，目的主机30次无正常响应即返回false。
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns>是否成功创建</returns>
        public bool CreateChannel(string ip, int port)
        {
            IPAddress address = null;
            try
            {
                // An address that cannot be parsed ends the attempt at once with false.
                address = IPAddress.Parse(ip);

            }
            catch
            {
                return false;
            }

            // Each wait for a reply is limited to 500 ms, so the 30 tries below take roughly 15
            // seconds when nothing answers.
            _UdpClient.Client.ReceiveTimeout = 500;

            IPEndPoint remoteEnd = new IPEndPoint(address, port);
            // The probe is one zero byte. Any datagram that arrives within the timeout, from any
            // source, counts as a reply, since Receive overwrites remoteEnd with the sender.
            byte[] sendbyte = new byte[1];
            for (int i = 0; i < 30; i++)
            {
                try
                {
                    _UdpClient.Send(sendbyte, sendbyte.Length, remoteEnd);
                    _UdpClient.Receive(ref remoteEnd);
                    // ReceiveTimeout 0 restores blocking receives with no time limit, both on
                    // success and after all tries fail.
                    _UdpClient.Client.ReceiveTimeout = 0;
                    return true;
                }
                catch
                {
                    continue;
                }
            }
            _UdpClient.Client.ReceiveTimeout = 0;
            return false;
        }



        //---------------------------------
        //以下为接收部分代码
        //---------------------------------


        /// <summary>
        /// 启动数据接收服务
        /// </summary>
        /// <returns></returns>
        public bool StartService()
        {

            // Refuses to run on a socket that never bound.
            if (!_IsOpenPort)
            {
                return false;
            }
            if (RecvThread != null)
            {
                // Restarting replaces the previous receive thread so that only one thread reads
                // the socket.
                RecvThread.Abort();
            }
            RecvThread = new Thread(new ThreadStart(RecvData));
            // Runs as a background thread so it does not keep the process alive; otherwise it
            // loops forever.
            RecvThread.IsBackground = true;
            RecvThread.Start();
            return true;
        }

        /// <summary>
        /// 接收数据体
        /// </summary>
        private void RecvData()
        {
            byte[] okaybyte = new byte[1];
            okaybyte[0] = 1;
            // Blocks indefinitely on each receive, and also removes any receive timeout a send set
            // earlier.
            _UdpClient.Client.ReceiveTimeout = 0;
            while (true)
            {
                try
                {
                    IPEndPoint ipend = null;
                    byte[] temp_bytes = _UdpClient.Receive(ref ipend);//接收数据
                    // A datagram of exactly one byte with value 1 is an acknowledgement and never
                    // reaches deserialization. It releases the waiting sender only when it comes
                    // from OkayFrom, the endpoint of the send in progress; IPEndPoint equality
                    // compares address and port.
                    if (temp_bytes.Length == 1 && temp_bytes[0] == 1)
                    {
                        //发送数据时的到达提示，交给发送方
                        if (ipend.Equals(OkayFrom)) OkayEvent.Set();
                        continue;
                    }
                    // Anything that does not come back as a ZenroTorUdpDataItemClass is reported
                    // through OnReceiveError and gets no acknowledgement, so its sender keeps
                    // retrying.
                    object recvItem = ObjectConvert.BytesToObject(temp_bytes, typeof(ZenroTorUdpDataItemClass));//转换为StudiaUdp格式
                    if (!(recvItem is ZenroTorUdpDataItemClass))
                    {
                        ////数据格式不对
                        Exception ee = new Exception("Net Data Is Error!");
                        OnReceiveErrorEventArgs(this, ee);
                        continue;
                    }
                    //发送到达提示
                    _UdpClient.Send(okaybyte, okaybyte.Length, ipend);
                    ZenroTorUdpDataItemClass dataItem = (ZenroTorUdpDataItemClass)recvItem;
                    AddRecvData(dataItem, ipend);//加入队列数据库
                }
                catch (Exception ex)
                {
                    // Receive errors are reported and the loop pauses 50 ms before trying again,
                    // so the thread never exits on its own.
                    OnReceiveErrorEventArgs(this, ex);
                    Thread.Sleep(50);
                    continue;
                }
            }
        }
        /// <summary>
        /// 加入接收的队列
        /// </summary>
        /// <param name="dataItem"></param>
        /// <param name="ipend"></param>
        private void AddRecvData(ZenroTorUdpDataItemClass dataItem, IPEndPoint ipend)
        {
            // Chunks are grouped by the GUID id that GetSendDataList generates for each message;
            // the first chunk of an id creates the entry and records where it came from.
            ZenroTorUdpDataClass dataClass = GetDataClass(dataItem.Id);
            if (dataClass == null)
            {
                dataClass = new ZenroTorUdpDataClass();
                dataClass.Id = dataItem.Id;
                dataClass.FormIPEndPoint = ipend;
                RecvDataList.Add(dataClass);
                // OnFinish fires from inside AddDataItem below, on this receive thread, when the
                // last missing chunk arrives.
                dataClass.OnFinish += new ZenroTorUdpDataClass.OnFinishEventArgsHandler(dataClass_OnFinish);
            }
            dataClass.AddDataItem(dataItem);
        }
        /// <summary>
        /// 获取指定的数据结构
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private ZenroTorUdpDataClass GetDataClass(string id)
        {
            // Linear scan; there is at most one entry per id at a time, because entries are
            // created only when this returns null.
            foreach (ZenroTorUdpDataClass dataClass in RecvDataList)
            {
                if (dataClass.Id == id)
                {
                    return dataClass;
                }
            }
            return null;
        }
        void dataClass_OnFinish(ZenroTorUdpDataClass sender)
        {
            // The finished entry leaves the pending list before subscribers see it, and their
            // exceptions are swallowed so the receive loop continues.
            RecvDataList.Remove(sender);
            try
            {
                OnRecvDataEventArgs(this, sender);
            }
            catch { }
        }

        //---------------------------------
        //以下为发送部分代码
        //---------------------------------



        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="send_byte">要发送的字节</param>
        /// <param name="ipend">目的地址</param>
        public void SendData(byte[] send_byte, IPEndPoint ipend)
        {
            // Wraps bytes and destination for SendData_Fun. The call blocks until the whole
            // message is acknowledged or the send gives up.
            CysabexUdpSendData ipendpointdata = new CysabexUdpSendData();
            ipendpointdata.SendByte = send_byte;
            ipendpointdata.SendToIpendPoint = ipend;
            SendData(ipendpointdata);
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="Sdi">要发送的数据</param>
        public void SendData(CysabexUdpSendData Sdi)
        {
            SendData_Fun(Sdi);
        }

        /// <summary>
        /// 发送数据体
        /// </summary>
        /// <param name="Sdi">要发送的数据</param>
        private void SendData_Fun(CysabexUdpSendData Sdi)
        {
            // Tells the receive thread which sender's acknowledgements to pass on for this
            // message.
            OkayFrom = Sdi.SendToIpendPoint;
            // Without a receive thread, this method reads acknowledgements itself, so Receive gets
            // a 1500 ms limit; with one, only the receive thread reads the socket.
            if (RecvThread == null)
            {
                _UdpClient.Client.ReceiveTimeout = 1500;
            }
            // Example: 2500 bytes with SendDataLength 1024 give three chunks of 1024, 1024 and 452
            // bytes, starting at offsets 0, 1024 and 2048.
            Queue<byte[]> SendDataList = GetSendDataList(Sdi.SendByte);
            // Starts true, so an empty message, which yields no chunks, is reported through
            // OnSendFinish without anything being sent.
            bool IsFinish = true;
            // tempSendByte holds the chunk being retried and is cleared only after an
            // acknowledgement, so a failed chunk is resent before any later one.
            byte[] tempSendByte = null;
            int tempSendCount = 0;
            while (SendDataList.Count > 0 || tempSendByte != null)
            {
                if (tempSendByte == null)
                {
                    tempSendByte = SendDataList.Dequeue();
                }

                try
                {
                    // Clears an acknowledgement left over from an earlier chunk before this one is
                    // sent.
                    OkayEvent.Reset();
                    _UdpClient.Send(tempSendByte, tempSendByte.Length, Sdi.SendToIpendPoint);
                    // Both paths allow 1500 ms for the acknowledgement and throw otherwise, and
                    // the catch turns that into a retry.
                    if (RecvThread != null)
                    {
                        //到达提示由接收线程收下
                        if (!OkayEvent.WaitOne(1500)) throw new TimeoutException();
                    }
                    else
                    {
                        IPEndPoint okayend = null;
                        _UdpClient.Receive(ref okayend);
                        // On this path any datagram from the destination counts as the
                        // acknowledgement; its content is not checked.
                        if (!okayend.Equals(Sdi.SendToIpendPoint)) throw new Exception("Net Data Is Error!");
                    }
                    // Success resets the retry counter, so each chunk gets its own allowance.
                    tempSendCount = 0;
                    tempSendByte = null;
                    IsFinish = true;
                }
                catch
                {
                    IsFinish = false;
                    tempSendCount++;
                }
                // The counter passes 10 on the eleventh consecutive failure of one chunk, so a
                // chunk is tried at most 11 times before the whole message is abandoned.
                if (tempSendCount > 10)
                {
                    IsFinish = false;
                    break;
                }
            }
            // Restores blocking receives whatever the outcome.
            _UdpClient.Client.ReceiveTimeout = 0;

            // Subscriber exceptions are swallowed in both branches, and exactly one of OnSendError
            // and OnSendFinish is raised per call.
            if (!IsFinish)
            {
                try
                {
                    OnSendErrorEventArgs(this, Sdi);
                }
                catch { }
            }
            else
            {
                try
                {
                    OnSendFinishEventArgs(this, Sdi);
                }
                catch { }
            }
        }
        /// <summary>
        /// 获取要发送的字节队列集合
        /// </summary>
        /// <param name="send_byte"></param>
        /// <returns></returns>
        private Queue<byte[]> GetSendDataList(byte[] send_byte)
        {
            Queue<byte[]> DataList = new Queue<byte[]>();
            // Ceiling division: the quotient goes up by one when a remainder is left.
            int count = send_byte.Length / _SendDataLength;
            if ((send_byte.Length % _SendDataLength) != 0)
            {
                count++;
            }
            int CountLength = send_byte.Length;
            int tempindex = 0;
            // Every chunk of this message carries the same fresh GUID in "N" form so the receiver
            // can group them.
            string ID = Guid.NewGuid().ToString("N");
            for (int i = 0; i < count; i++)
            {
                ZenroTorUdpDataItemClass dataItem = new ZenroTorUdpDataItemClass();
                // Each chunk carries the total count and total length, which the receiver uses to
                // size its buffer from the first chunk it sees, along with its own index and
                // offset.
                dataItem.Count = count;
                dataItem.CountLength = CountLength;
                dataItem.Id = ID;
                dataItem.Index = i;
                dataItem.Start = tempindex;
                // Only the last chunk can be shorter; when the length divides evenly, it is a full
                // chunk too.
                if (i == (count - 1))
                {
                    dataItem.DataByte = new byte[send_byte.Length - tempindex];
                }
                else
                {
                    dataItem.DataByte = new byte[_SendDataLength];
                }
                Array.Copy(send_byte, dataItem.Start, dataItem.DataByte, 0, dataItem.DataByte.Length);
                // Each chunk is serialized here, so the queue holds ready datagrams rather than
                // chunk objects.
                DataList.Enqueue(ObjectConvert.ObjectToBytes(dataItem));
                tempindex += dataItem.DataByte.Length;
            }
            return DataList;
        }
    }
}
