/*
 * Splits a byte array into numbered packets, sends them over one UdpClient and waits for the peer
 * to acknowledge each one; the same instance also receives packets, reassembles them and answers
 * acknowledgement and channel requests. Start queues a thread-pool call that begins an
 * asynchronous receive, and each receive callback deserializes a ZenroTorUdpDataItemClass, acts on
 * its DataType and then re-arms the receive. The send and receive sides share state through lists
 * of acknowledgements, in-flight transfers, partial incoming transfers and channel replies, most
 * of them locked on the list object itself. OpenPort must succeed before Start, and Start must be
 * running for a sender to see any acknowledgement, because SendData and SendData_Pro learn of them
 * only through the receive loop.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using LanriZo;
using System.Collections;
using System.Collections.Generic;
namespace LanriZo.Net.Udp
{
    /// <summary>
    /// 为了实现Udp数据发送，而封装的类，本类不能保证在实际应用中100%发送成功，数据可以能够完美到达，
    /// 但可以保证发送过程中至少发送次数大于10次或发送完成，所以如果对数
    /// 据要求精准或重要的可以先建议降低发送字节数即降低SendDataLength（推荐范围在1024到4048），再
    /// 在数据级对数据接收做确认
    /// </summary>
    public class ZenroTorUdpClass
    {
        public delegate void OnRecvDataEventArgsHandler(object sender, ZenroTorUdpDataClass Recvdata);
        public delegate void OnSendFinishEventArgsHandler(object sender, CysabexUdpSendData Senddata);
        public delegate void OnSendErrorEventArgsHandler(object sender, CysabexUdpSendData Senddata);
        public delegate void OnReceiveErrorEventArgsHandler(object sender, Exception ex);
        /// <summary>
        /// finish is true when the peer's DataType 4 reply arrived, and false after the request has
        /// been sent 20 times without a reply.
        /// </summary>
        public delegate void OnCreateChannelEventArgsHandler(IPEndPoint ipend, bool finish);
        #region 成员变量
        /// <summary>
        /// Set by each OpenPort call, and null if GetUdpClient returned null; CloseProt closes it
        /// but leaves the reference in place.
        /// </summary>
        public UdpClient _UdpClient;
        /// <summary>
        /// Updated only when OpenPort obtained a client, so a failed reopen leaves the previous
        /// port number here.
        /// </summary>
        int _port;
        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Cleared by CreateRemotePort and set again only when a DataType 3 packet with parseable
        /// "address:port" text arrives.
        /// </summary>
        IPEndPoint _RemoteEndPoint;
        public IPEndPoint RemoteEndPoint
        {
            get { return _RemoteEndPoint; }
        }

        /// <summary>
        /// Gates Start; it is true only between a successful OpenPort and the next CloseProt or
        /// OpenPort.
        /// </summary>
        bool _IsOpenPort;
        public bool IsOpenPort
        {
            get { return _IsOpenPort; }
        }

        /// <summary>
        /// Read only when a payload is split, so changing it affects later sends, not lists already
        /// built; a value of 0 makes the splitting division throw.
        /// </summary>
        int _SendDataLength = 1024;
        /// <summary>
        /// 每次发送的字节数，此数值越大发送一个文件的需要次数越少，但是数据包越大则不稳定，此值默认1024，推荐范围1024-4096
        /// </summary>
        public int SendDataLength
        {
            get { return _SendDataLength; }
            set { _SendDataLength = value; }
        }

        /// <summary>
        /// Incoming transfers still being assembled, one per sender Id; an entry leaves this list
        /// when its OnFinish fires.
        /// </summary>
        List<ZenroTorUdpDataClass> RecvDataList = new List<ZenroTorUdpDataClass>();
        /// <summary>
        /// Acknowledgements that did not match a registered SendData_Pro transfer; SendData polls
        /// this list and removes each entry it matches.
        /// </summary>
        List<ZenroTorUdpDataItemClass> ReCallDataList = new List<ZenroTorUdpDataItemClass>();
        /// <summary>
        /// SendData_Pro transfers in progress, found by Id when an acknowledgement arrives.
        /// </summary>
        List<CysabexUdpSendDataClass> SendDataClassList = new List<CysabexUdpSendDataClass>();
        /// <summary>
        /// DataType 4 channel replies waiting to be claimed by CreateChannel_Send_Callback.
        /// </summary>
        List<ZenroTorUdpDataItemClass> CreateChannelList = new List<ZenroTorUdpDataItemClass>();
        #endregion
        #region 构造函数
        public ZenroTorUdpClass()
        {
            // Empty handlers are subscribed so that every event always has at least one
            // subscriber, which lets the class raise them without a null check.
            OnRecvData += new OnRecvDataEventArgsHandler(ZenroTorUdpClass_OnRecvData);
            OnSendError += new OnSendErrorEventArgsHandler(ZenroTorUdpClass_OnSendError);
            OnSendFinish += new OnSendFinishEventArgsHandler(ZenroTorUdpClass_OnSendFinish);
            OnReceiveError += new OnReceiveErrorEventArgsHandler(ZenroTorUdpClass_OnReceiveError);
            OnCreateChannel += new OnCreateChannelEventArgsHandler(ZenroTorUdpClass_OnCreateChannel);
        }

        #endregion
        #region 开启端口方法
        /// <summary>
        /// 开启一个可用的UDP端口
        /// </summary>
        public bool OpenPort()
        {
            // Takes a port from GetNetNullPort and opens it with default timeouts.
            int port = ZenroTorNetTools.GetNetNullPort();
            return OpenPort(port);
        }
        /// <summary>
        /// 开启一个UDP端口
        /// </summary>
        /// <param name="port">想要开启的端口号</param>
        public bool OpenPort(int port)
        {
            // Zero timeouts keep the socket defaults, because the overload below applies only
            // values greater than zero.
            return OpenPort(port, 0,0);
        }
        /// <summary>
        /// 开启一个UDP端口
        /// </summary>
        /// <param name="port">想要开启的端口号</param>
        /// <param name="ReceiveTimeout">接收数据超时时间</param>
        /// <param name="SendTimeout">发送数据超时时间</param>
        public bool OpenPort(int port, int ReceiveTimeout, int SendTimeout)
        {
            // Closing first releases any earlier client before a new one is bound, and it leaves
            // IsOpenPort false if GetUdpClient then returns null.
            CloseProt();
            _UdpClient = ZenroTorNetTools.GetUdpClient(port);
            if (_UdpClient == null)
            {
                return false;
            }
            _port = port;
            if (ReceiveTimeout > 0)
            {
                // Socket timeouts are in milliseconds.
                _UdpClient.Client.ReceiveTimeout = ReceiveTimeout;
            }
            if (SendTimeout > 0)
            {
                _UdpClient.Client.SendTimeout = SendTimeout;
            }
            _IsOpenPort = true;
            return true;
        }

        /// <summary>
        /// 停止端口
        /// </summary>
        public void CloseProt()
        {
            if (_UdpClient != null)
            {
                // After Close, the pending receive callback's EndReceive throws; that exception
                // goes to OnReceiveError, and the re-arming BeginReceive then throws and is
                // swallowed, so receiving stops.
                _UdpClient.Close();
            }
            _IsOpenPort = false;
        }
        #endregion
        #region 事件
        /// <summary>
        /// 当收到数据时
        /// </summary>
        public event OnRecvDataEventArgsHandler OnRecvData;
        /// <summary>
        /// 当数据发送完毕时,发生此事件
        /// </summary>
        public event OnSendFinishEventArgsHandler OnSendFinish;
        /// <summary>
        /// 当数据发送失败时，发生此事件
        /// </summary>
        public event OnSendErrorEventArgsHandler OnSendError;
        /// <summary>
        /// 当接受数据流时出现异常触发
        /// </summary>
        public event OnReceiveErrorEventArgsHandler OnReceiveError;
        /// <summary>
        /// 创建一个通道时
        /// </summary>
        public event OnCreateChannelEventArgsHandler OnCreateChannel;
        #endregion
        #region 事件处理
        void ZenroTorUdpClass_OnRecvData(object sender, ZenroTorUdpDataClass Sdata)
        {
        }

        private void ZenroTorUdpClass_OnSendError(object sender, CysabexUdpSendData Senddata)
        {
        }

        void ZenroTorUdpClass_OnSendFinish(object sender, CysabexUdpSendData Senddata)
        {
        }
        void ZenroTorUdpClass_OnReceiveError(object sender, Exception ex)
        {
        }
        ///<summary>
        ///当创建通道是时
        ///</summary>
        private void ZenroTorUdpClass_OnCreateChannel(IPEndPoint ipend, bool finish)
        {
        }
        #endregion
        #region 公开方法
        /// <summary>
        /// 加入组播
        /// </summary>
        /// <param name="ipadd"></param>
        public void JoinMulticastGroup(IPAddress ipadd)
        {
            if (_UdpClient == null)
            {
                return;
            }
            // Joins with a time-to-live of 255; this does nothing while no client has been opened.
            _UdpClient.JoinMulticastGroup(ipadd, 255);
        }
        /// <summary>
        /// 开始接受数据
        /// </summary>
        public bool Start()
        {
            // Receiving needs an open port; without one nothing is queued and false is returned.
            if (!_IsOpenPort)
            {
                return false;
            }
            // Runs RecvData on a pool thread, which starts a self-renewing receive chain; each
            // further call to Start adds another chain.
            ThreadPool.QueueUserWorkItem(new WaitCallback(RecvData));
            return true;
        }
        /// <summary>
        /// 发送数据流，可以通过事件 OnSendFinish 和 OnSendError 来获取发送是否成功
        /// </summary>
        /// <param name="send_byte">要发送的字节流</param>
        /// <param name="ipend">发送至的主机相关信息</param>
        public void SendData(byte[] send_byte, IPEndPoint ipend)
        {
            CysabexUdpSendData send = new CysabexUdpSendData();
            // The Guid "N" format gives 32 hex digits; the receiver groups packets by this Id, and
            // acknowledgements echo it back.
            send.Id = Guid.NewGuid().ToString("N");
            send.SendByte = send_byte;
            send.SendToIpendPoint = ipend;
            SendData(send);
        }
        /// <summary>
        /// 发送数据流
        /// </summary>
        /// <param name="Sdi"></param>
        public void SendData(CysabexUdpSendData Sdi)
        {
            // Null when splitting threw, for example when SendByte is null or SendDataLength is 0.
            Queue<ZenroTorUdpDataItemClass> SendDataQueueList = GetSendDataQueueList(Sdi);
            ZenroTorUdpDataItemClass dataItem = new ZenroTorUdpDataItemClass();
           
            int ErrorNum = 0;
            // With a null queue finish is false, so the loop is skipped and OnSendError fires; an
            // empty payload gives an empty queue, so OnSendFinish fires without anything being
            // sent.
            bool finish = SendDataQueueList != null;
            // A non-null SendByte is the packet still waiting for its acknowledgement, so the next
            // pass resends it instead of dequeuing another.
            byte[] SendByte = null;
            while (SendDataQueueList != null && (SendDataQueueList.Count > 0 || SendByte != null))
            {                
                if (SendByte == null)
                {
                    dataItem = SendDataQueueList.Dequeue();
                    SendByte = ObjectConvert.ObjectToBytes(dataItem);
                }
                try
                {
                    //发送一个包，然后等待包被接受，如果包丢失了，就在发送
                    _UdpClient.Send(SendByte, SendByte.Length, Sdi.SendToIpendPoint);
                    // Polls up to 1000 times with a 1 ms sleep, so each attempt waits at least
                    // about one second before it counts as lost.
                    long sum = 1000;//定义等待次数
                    for (long j = 0; j < sum; j++)//按等待次数循环
                    {
                        // IsReCallData consumes the matching acknowledgement, which reaches
                        // ReCallDataList only while the receive loop runs and no SendData_Pro
                        // transfer with the same Id is registered.
                        finish = IsReCallData(dataItem.Id, dataItem.Index);
                        if (finish)
                        {
                            break;
                        }else
                        {
                          Thread.Sleep(1); 
                        }
                    }
                    if (finish)
                    {
                        // Resetting the counter gives each packet its own retry budget rather than
                        // one budget for the whole payload.
                        ErrorNum = 0;
                        SendByte = null;
                    }
                    else
                    {
                        ErrorNum++;
                    }
                }
                catch
                {
                    finish = false;
                    ErrorNum++;
                }
                // Eleven failed attempts in a row on one packet, whether timeouts or send
                // exceptions, abandon the whole payload.
                if (ErrorNum > 10)
                {
                    finish = false;
                    break;
                }
            }
            if (!finish)
            {
                try
                {
                    // Handler exceptions are swallowed so that they do not escape SendData.
                    OnSendError(this, Sdi);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    OnSendFinish(this, Sdi);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Acknowledgement-driven variant of SendData: it sends the head of the packet list, and
        /// each acknowledgement that arrives removes that index and sends the new head, so the
        /// calling thread does not block while waiting.
        /// </summary>
        public void SendData_Pro(CysabexUdpSendData Sdi)
        { 
            CysabexUdpSendDataClass sendDataClass=new CysabexUdpSendDataClass();
            sendDataClass.SendData = Sdi;
            sendDataClass.SendList = GetSendDataList(Sdi);
            sendDataClass.Id = Sdi.Id;
            // Each error the transfer object reports raises its ErrorNum and triggers another send
            // attempt.
            sendDataClass.OnSendError += new CysabexUdpSendDataClass.OnSendErrorEventArgsHandler(sendDataClass_OnSendError);
            // The transfer is registered before its first packet goes out, so an early
            // acknowledgement can already be routed to it by Id.
            lock (SendDataClassList)
            {
                SendDataClassList.Add(sendDataClass);
            }
            SendData_Pro_Do(sendDataClass);
        }

        void SendData_Pro_Do(CysabexUdpSendDataClass sendDataClass)
        {
            // The transfer is removed before OnSendFinish, so later duplicate acknowledgements for
            // this Id fall through to ReCallDataList.
            if (sendDataClass.SendList.Count == 0)//如果列表内包发送完了，则结束
            {
                try
                {
                    RemoveSendDataClassList(sendDataClass);
                    OnSendFinish(this, sendDataClass.SendData);
                }
                catch
                {
                }
                return;
            }
            // The transfer is abandoned at the sixth reported error, when ErrorNum reaches 6.
            if (sendDataClass.ErrorNum > 5)
            {
                try
                {
                    RemoveSendDataClassList(sendDataClass);
                    OnSendError(this, sendDataClass.SendData);
                }
                catch
                {
                }
                return;
            }
            sendDataClass.ScanSend();
            try
            {
                // Always sends the list head; after RemoveItem drops an acknowledged index, the
                // head is the next unacknowledged packet.
                byte[] SendByte = ObjectConvert.ObjectToBytes(sendDataClass.SendList[0]);
                _UdpClient.BeginSend(SendByte, SendByte.Length, sendDataClass.SendData.SendToIpendPoint, new AsyncCallback(SendData_Pro_Do_Callback), sendDataClass);
            }
            catch
            {
            }
        }
        /// <summary>
        /// This callback only completes the send; the next step comes from an acknowledgement or
        /// from the transfer's error event.
        /// </summary>
        void SendData_Pro_Do_Callback(IAsyncResult iar)
        {
            try
            {
                CysabexUdpSendDataClass sendDataClass = iar.AsyncState as CysabexUdpSendDataClass;
                _UdpClient.EndSend(iar);
            }
            catch
            {
            }
        }

        void sendDataClass_OnSendError(CysabexUdpSendDataClass sendDataClass)
        {
            sendDataClass.ErrorNum++;
            SendData_Pro_Do(sendDataClass);
        }
        /// <summary>
        /// A linear scan under the list lock; it returns null when no in-flight transfer has this
        /// Id.
        /// </summary>
        CysabexUdpSendDataClass GetSendDataClassList(string id)
        {
            lock (SendDataClassList)
            {
                foreach (CysabexUdpSendDataClass sendDataClass in SendDataClassList)
                {
                    if (sendDataClass.Id == id)
                    {
                        return sendDataClass;
                    }
                }

            }
            return null;
        }
        CysabexUdpSendDataClass RemoveSendDataClassList(CysabexUdpSendDataClass sendDataClass)
        {
            lock (SendDataClassList)
            {
                // IsWork is cleared under the same lock that guards the list; the method always
                // returns null.
                sendDataClass.IsWork = false;
                SendDataClassList.Remove(sendDataClass);
            }
            return null;
        }

        /// <summary>
        /// 发送接收确认
        /// </summary>
        void SendData_ReCall(ZenroTorUdpDataItemClass redata, IPEndPoint ipend)
        {
            try
            {
                // The acknowledgement is a serialized item that carries the original Id and Index
                // with DataType 1 and no payload.
                byte[] SendByte = ObjectConvert.ObjectToBytes(redata);
                _UdpClient.BeginSend(SendByte, SendByte.Length, ipend, new AsyncCallback(SendData_ReCall_Callback), redata);
            }
            catch
            {
            }
        }
        void SendData_ReCall_Callback(IAsyncResult iar)
        {
            try
            {
                _UdpClient.EndSend(iar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 遍历文件包列表
        /// </summary>
        private Queue<ZenroTorUdpDataItemClass> GetSendDataQueueList(CysabexUdpSendData Sdi)
        {
            // Example with 2500 bytes and a length of 1024: Count = 2 + 1 = 3, giving packets at
            // Start 0, 1024 and 2048 with lengths 1024, 1024 and 452, each carrying Count 3 and
            // CountLength 2500.
            Queue<ZenroTorUdpDataItemClass> Plist = new Queue<ZenroTorUdpDataItemClass>();
            try
            {
                byte[] SendByte = Sdi.SendByte;
                int Count = SendByte.Length / _SendDataLength;
                if (SendByte.Length % _SendDataLength != 0)
                {
                    Count++;
                }
                int CountLength = SendByte.Length;
                int start = 0;
                string id = Sdi.Id;
                for (int i = 0; i < Count; i++)
                {
                    ZenroTorUdpDataItemClass dataItem = new ZenroTorUdpDataItemClass();
                    dataItem.Count = Count;
                    dataItem.CountLength = CountLength;
                    dataItem.Id = id;
                    dataItem.Index = i;
                    dataItem.Start = start;
                    // The last packet takes whatever remains; for 2048 bytes Count is 2 and the
                    // last packet is 2048 − 1024 = 1024 bytes.
                    if (i == Count - 1)
                    {
                        dataItem.DataByte = new byte[SendByte.Length - start];
                    }
                    else
                    {
                        dataItem.DataByte = new byte[_SendDataLength];
                    }
                    Array.Copy(SendByte, dataItem.Start, dataItem.DataByte, 0, dataItem.DataByte.Length);
                    Plist.Enqueue(dataItem);
                    start += dataItem.DataByte.Length;
                }
            }
            catch
            {
                // Any exception while splitting turns the whole result into null, which SendData
                // reports as a failed send.
                Plist = null;
            }
            return Plist;
        }
        /// <summary>
        /// Splits the payload in the same way as GetSendDataQueueList but returns a list and lets
        /// exceptions reach the caller.
        /// </summary>
        private List<ZenroTorUdpDataItemClass> GetSendDataList(CysabexUdpSendData Sdi)
        {
            byte[] SendByte = Sdi.SendByte;
            List<ZenroTorUdpDataItemClass> Plist = new List<ZenroTorUdpDataItemClass>();
            int Count = SendByte.Length / _SendDataLength;
            if (SendByte.Length % _SendDataLength != 0)
            {
                Count++;
            }
            int CountLength = SendByte.Length;
            int start = 0;
            string id = Sdi.Id;
            for (int i = 0; i < Count; i++)
            {
                ZenroTorUdpDataItemClass dataItem = new ZenroTorUdpDataItemClass();
                dataItem.Count = Count;
                dataItem.CountLength = CountLength;
                dataItem.Id = id;
                dataItem.Index = i;
                dataItem.Start = start;
                if (i == Count - 1)
                {
                    dataItem.DataByte = new byte[SendByte.Length - start];
                }
                else
                {
                    dataItem.DataByte = new byte[_SendDataLength];
                }
                Array.Copy(SendByte, dataItem.Start, dataItem.DataByte, 0, dataItem.DataByte.Length);
                Plist.Add(dataItem);
                start += dataItem.DataByte.Length;
            }
            return Plist;
        }

        /// <summary>
        /// 发送一个单字节包以便于创建通道，只是为了创建网卡通道
        /// </summary>
        /// <param name="ipend"></param>
        public void CreateRemotePort(IPEndPoint ipend)
        {
            try
            {
                // Clearing the endpoint first means RemoteEndPoint is set again only by a DataType
                // 3 packet that arrives afterwards.
                _RemoteEndPoint = null;
                // Sends a single zero byte with no handshake and no wait for a reply.
                _UdpClient.BeginSend(new byte[1], 1, ipend, new AsyncCallback(CreateRemotePort_Callback), null);
            }
            catch
            {
            }
        }

        private void CreateRemotePort_Callback(IAsyncResult iar)
        {
            try
            {
                _UdpClient.EndSend(iar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 设置远程主机的IP
        /// </summary>
        /// <param name="dataItem"></param>
        void SetRemoteIPEndPoint(ZenroTorUdpDataItemClass dataItem)
        {
            try
            {
                // The payload is decoded as UTF-8 "address:port"; text without a colon is ignored,
                // and parse errors are swallowed, which leaves the endpoint unchanged.
                string IPM = System.Text.Encoding.UTF8.GetString(dataItem.DataByte);
                string[] IpArr = IPM.Split(new char[1] { ':' });
                if (IpArr.Length == 1)
                {
                    return;
                }
                _RemoteEndPoint = new IPEndPoint(IPAddress.Parse(IpArr[0]), int.Parse(IpArr[1]));

            }
            catch
            {
            }
        }

        /// <summary>
        /// 创建一个通道
        /// </summary>
        /// <param name="ipend"></param>
        public void CreateChannel(IPEndPoint ipend)
        { 
            // Handshake request: DataType 2 with a fresh Id, which the peer echoes back in a
            // DataType 4 reply.
            ZenroTorUdpDataItemClass dataItem=new ZenroTorUdpDataItemClass();
            dataItem.Id=Guid.NewGuid().ToString("N");
            dataItem.DataType = 2;
            dataItem.DataByte = new byte[1];
            byte[] send=ObjectConvert.ObjectToBytes(dataItem);
            int num = 0;
            // State passed through the async callbacks: slot 0 holds the attempt count, 1 the
            // serialized bytes, 2 the item, 3 the target endpoint.
            object[] obj = new object[4];
            obj[0] = num;
            obj[1] = send;
            obj[2] = dataItem;
            obj[3] = ipend;
            CreateChannel_Send(obj);
        }

        void CreateChannel_Send(object[] obj)
        {
            try
            {
                int num = (int)obj[0];
                // The counter is raised before the check, so the request is sent 20 times and the
                // 21st call reports failure.
                num++;
                obj[0] = num;
                byte[] send = obj[1] as byte[];
                ZenroTorUdpDataItemClass dataItem = (ZenroTorUdpDataItemClass)obj[2];
                IPEndPoint ipend = obj[3] as IPEndPoint;
                if(num>20)
                {
                    OnCreateChannel(ipend,false);
                    return;
                }
                _UdpClient.BeginSend(send, send.Length, ipend, new AsyncCallback(CreateChannel_Send_Callback), obj);
               
            }
            catch
            {
            }
        }

        void CreateChannel_Send_Callback(IAsyncResult iar)
        {
            try
            {
                object[] obj = iar.AsyncState as object[];
                _UdpClient.EndSend(iar);
                ZenroTorUdpDataItemClass dataItem = (ZenroTorUdpDataItemClass)obj[2];
                IPEndPoint ipend = obj[3] as IPEndPoint;
                // Waits up to five 100 ms intervals, about half a second, for a reply before
                // sending again, so a peer that never answers is given up after roughly ten
                // seconds; the sleeps block the callback's thread.
                for (int i = 0; i < 5; i++)
                {
                    Thread.Sleep(100);
                    // A matched reply is removed from the list, so each reply can satisfy only one
                    // wait.
                    if (GetCreateChannelList(dataItem.Id))
                    {
                        OnCreateChannel(ipend,true);
                        return;
                    }
                }
                CreateChannel_Send(obj);
            }
            catch
            {
            }
        }
        /// <summary>
        /// 记录通道创建的回执
        /// </summary>
        void CreateChannel_Recall(ZenroTorUdpDataItemClass dataItem)
        {
            lock (CreateChannelList)
            {
                // Replies are stored whether or not a CreateChannel call is waiting for them.
                CreateChannelList.Add(dataItem);
            }
        }

        bool GetCreateChannelList(string id)
        {
            lock (CreateChannelList)
            {
                foreach (ZenroTorUdpDataItemClass dataItem in CreateChannelList)
                {
                    if (dataItem.Id == id)
                    {
                        // Removing inside the foreach is possible only because the method returns
                        // straight away, before the enumerator moves on.
                        CreateChannelList.Remove(dataItem);
                        return true;
                    }
                }
            }
            return false;
        }

        void CreateChannel_Call(ZenroTorUdpDataItemClass request, IPEndPoint ipend)
        {
            try
            {
                // The reply echoes the request Id with DataType 4 and no payload, and is sent back
                // to the request's sender.
                ZenroTorUdpDataItemClass reply = new ZenroTorUdpDataItemClass();
                reply.Id = request.Id;
                reply.DataType = 4;
                byte[] send = ObjectConvert.ObjectToBytes(reply);
                _UdpClient.BeginSend(send, send.Length, ipend, new AsyncCallback(CreateChannel_Call_Callback), null);
            }
            catch
            {
            }
        }
        void CreateChannel_Call_Callback(IAsyncResult iar)
        {
            try
            {

                _UdpClient.EndSend(iar);
            }
            catch
            {
            }
        }
        #endregion
        #region 私有方法
        private void RecvData(object obj)
        {
            try
            {
                // Only one receive is pending per chain; the callback starts the next one.
                _UdpClient.BeginReceive(new AsyncCallback(RecvData_Callback), null);
            }
            catch
            {

            }
        }
        private void RecvData_Callback(IAsyncResult iar)
        {
            try
            {
                IPEndPoint ipend = null;
                // EndReceive fills ipend with the sender, and every reply below goes back to that
                // endpoint.
                byte[] recvBytes = _UdpClient.EndReceive(iar, ref ipend);
                // An exception thrown while deserializing is reported through OnReceiveError.
                object obj = ObjectConvert.BytesToObject(recvBytes, typeof(ZenroTorUdpDataItemClass));
                if (obj is ZenroTorUdpDataItemClass)
                {
                    ZenroTorUdpDataItemClass dataItem = (ZenroTorUdpDataItemClass)obj;
                    // DataType 0 is a data packet, 1 an acknowledgement, 2 a channel request, 3
                    // remote endpoint text, and 4 a channel reply; other values are ignored.
                    switch(dataItem.DataType)
                    {
                        case 0:
                            AddRecvData(dataItem, ipend);
                            ZenroTorUdpDataItemClass recallItem=new ZenroTorUdpDataItemClass();
                            recallItem.Id = dataItem.Id;
                            recallItem.Index = dataItem.Index;
                            recallItem.DataType = 1;
                            // An acknowledgement is sent for every data packet received, whatever
                            // AddRecvData did with it, so a resent packet whose first
                            // acknowledgement was lost still gets answered.
                            SendData_ReCall(recallItem, ipend);
                            break;
                        case 1:
                            AddReCallList(dataItem);
                            break;
                        case 2:
                            CreateChannel_Call(dataItem, ipend);
                            break;
                        case 3:
                            SetRemoteIPEndPoint(dataItem);
                            break;
                        case 4:
                            CreateChannel_Recall(dataItem);
                            break;
                        default:
                            break;
                    }
                  
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OnReceiveError(this, ex);
                }
                catch
                {
                }
            }
            // Re-armed after every callback, including failures, so one bad datagram does not stop
            // receiving.
            RecvData(null);
        }
        /// <summary>
        /// 添加发送过来的个数据
        /// </summary>
        void AddRecvData(ZenroTorUdpDataItemClass dataItem, IPEndPoint ipend)
        {
            try
            {
                // Packets are grouped by Id, and the sender endpoint recorded is the one that sent
                // the first packet of that Id.
                ZenroTorUdpDataClass dataClass = GetDataClass(dataItem.Id);
                if (dataClass == null)//如果本地不存在，则创建一个
                {
                    dataClass = new ZenroTorUdpDataClass();
                    dataClass.Id = dataItem.Id;
                    dataClass.FormIPEndPoint = ipend;
                    RecvDataList.Add(dataClass);
                    dataClass.OnFinish += new ZenroTorUdpDataClass.OnFinishEventArgsHandler(dataClass_OnFinish);
                }
                dataClass.AddDataItem(dataItem);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 处理收到的接收确认
        /// </summary>
        void AddReCallList(ZenroTorUdpDataItemClass dataItem)
        {

            // An acknowledgement for a registered SendData_Pro transfer advances it directly; any
            // other is stored for SendData to poll.
            CysabexUdpSendDataClass sendDataClass = GetSendDataClassList(dataItem.Id);
            if(sendDataClass==null)
            {
                lock (ReCallDataList)
                {
                    ReCallDataList.Add(dataItem);
                }
                return;
            }
            // Drops the acknowledged index and sends the next head, or ends the transfer when the
            // list is empty.
            sendDataClass.RemoveItem(dataItem.Index);
            SendData_Pro_Do(sendDataClass);
        }

        /// <summary>
        /// 确信是否收到的该数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        bool IsReCallData(string id, int index)
        {
            try
            {
                lock (ReCallDataList)
                {
                    foreach (ZenroTorUdpDataItemClass dataItem in ReCallDataList)
                    {
                        // Both Id and Index must match, and the match is removed so that one
                        // acknowledgement satisfies only one wait.
                        if (dataItem.Id == id)
                        {
                            if (dataItem.Index == index)
                            {
                                ReCallDataList.Remove(dataItem);
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// 获取接受数据列表
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        ZenroTorUdpDataClass GetDataClass(string id)
        {
            // A linear scan by Id; it returns null when no transfer with this Id is being
            // assembled.
            foreach (ZenroTorUdpDataClass dataClass in RecvDataList)
            {
                if (dataClass.Id == id)
                {
                    return dataClass;
                }
            }
            return null;
        }
        /// <summary>
        /// 当包接受完成后
        /// </summary>
        /// <param name="sender"></param>
        private void dataClass_OnFinish(ZenroTorUdpDataClass sender)
        {
            // The entry is removed before OnRecvData fires, so a later packet with the same Id
            // starts a new transfer.
            RecvDataList.Remove(sender);
            try
            {
                OnRecvData(this, sender);
            }
            catch
            {
            }
        }
        #endregion

    }

    /// <summary>
    /// 单个包数据类
    /// </summary>
    [Serializable]
    public struct ZenroTorUdpDataItemClass
    {
        /// <summary>
        /// 发送ID
        /// </summary>
        public string Id;
        /// <summary>
        /// 总共的包数
        /// </summary>
        public int Count;
        /// <summary>
        /// Packet kind: 0 data, 1 acknowledgement, 2 channel request, 3 endpoint text, 4 channel
        /// reply; RecvData_Callback dispatches on it.
        /// </summary>
        public int DataType;
        /// <summary>
        /// 总长
        /// </summary>
        public int CountLength;

        /// <summary>
        /// 索引
        /// </summary>
        public int Index;
        /// <summary>
        /// 剖切的起点位置
        /// </summary>
        public int Start;
        /// <summary>
        /// 包的内容
        /// </summary>
        public byte[] DataByte;
        
    }
    /// <summary>
    /// 即将发送的文件信息
    /// </summary>
    public struct CysabexUdpSendData
    {
        /// <summary>
        /// 发送ID
        /// </summary>
        public string Id;
        /// <summary>
        /// 要发送的字节流
        /// </summary>
        public byte[] SendByte;
        /// <summary>
        /// 要发送至的远程主机
        /// </summary>
        public IPEndPoint SendToIpendPoint;
        /// <summary>
        /// No code shown here reads Remark.
        /// </summary>
        public string Remark;
    }

}
