/*
 * Sends byte arrays over UDP as numbered fragments and reassembles them on the receiving side.
 * ZenroTorUdpClient splits a payload into fragments of SendDataLength bytes, serializes each with
 * ObjectConvert and sends them one at a time. It waits for a one-byte reply of value 1 before the
 * next fragment and resends on failure. Its receive thread turns such replies into a signal for
 * the sender and other datagrams into fragments, which it acknowledges and files under a
 * ZenroTorUdpDataClass keyed by fragment Id. Once that object holds every index it raises
 * OnFinish, and the client drops it from its list and raises OnRecvData.
 */
namespace LanriZo.Net.Udp {
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using LanriZo.Tools;

/*---ZenroTorUdpDataClass---*/
public class ZenroTorUdpDataClass
{

#region " 成员 "

    //id
    public string Id;
    //内容
    public byte[] DataByte;
    //发来的远端
    public IPEndPoint FormIPEndPoint;
    //未接收到的包内容索引
    private List<int> NotDataItemIndex = new List<int>();
    //数据内容片断列表
    private List<ZenroTorUdpDataItemClass> DataItemList = new List<ZenroTorUdpDataItemClass>();
    //接收完成事件
    private OnFinishEventArgsHandler _onFinish;

#endregion

#region " 构造函数 "

    public ZenroTorUdpDataClass()
    {
        // The empty default handler keeps _onFinish non-null, so AddDataItem can call it directly.
        _onFinish = new OnFinishEventArgsHandler(this.ZenroTorUdpDataClass_OnFinish);
    }

#endregion

#region " 事件区 "

    //接收完成事件
    public delegate void OnFinishEventArgsHandler(ZenroTorUdpDataClass sender);
    //接收完成事件
    public event OnFinishEventArgsHandler OnFinish {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onFinish = (OnFinishEventArgsHandler)System.Delegate.Combine(this._onFinish, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onFinish = (OnFinishEventArgsHandler)System.Delegate.Remove(this._onFinish, value);
        }
    }

#endregion

#region " 引发事件 "

    //接收完成事件
    private void ZenroTorUdpDataClass_OnFinish(ZenroTorUdpDataClass sender)
    {
    }

#endregion

#region " 增加数据片断 "

    /// <summary>
    /// The first fragment sizes the buffer from CountLength and marks indices 0 to Count-1 missing.
    /// Each fragment is copied at its own Start offset, so arrival order does not matter. With
    /// Count 3, once fragments 2 and 0 have arrived only 1 is missing, and its arrival fires
    /// OnFinish.
    /// </summary>
    public void AddDataItem(ZenroTorUdpDataItemClass dataItem)
    {
        if (DataByte == null) {
            DataByte = new byte[dataItem.CountLength];
            for (int i = 0; i < dataItem.Count; i++) {
                NotDataItemIndex.Add(i);
            }
        }
        DataItemList.Add(dataItem);
        Array.Copy(dataItem.DataByte, 0, DataByte, dataItem.Start, dataItem.DataByte.Length);
        // A repeated fragment overwrites the same bytes and its index is already gone, so the
        // missing list is unchanged, though the fragment is still added to DataItemList.
        NotDataItemIndex.Remove(dataItem.Index);
        if (IsFinish) {
            _onFinish(this);
        }
    }

#endregion

#region " 数据是否接收完成 "

    public bool IsFinish {
        // This is also true before any fragment arrives, since the missing list starts empty.
        get { return NotDataItemIndex.Count == 0; }
    }

#endregion

#region " Dispose "

    /// <summary>
    /// Frees the reassembled bytes and the fragment list; NotDataItemIndex is left as is.
    /// </summary>
    public void Dispose()
    {
        if (DataByte == null) {
            return;
        }
        Array.Clear(DataByte, 0, DataByte.Length);
        DataByte = null;
        DataItemList.Clear();
    }

#endregion

}

/*---ZenroTorUdpClient---*/
public class ZenroTorUdpClient
{

#region " 成员 "

    //UDP分段发送长度
    private int _SendDataLength = 1024;
    //UDP客户端
    public UdpClient _UdpClient;
    //接收到的数据列表
    List<ZenroTorUdpDataClass> RecvDataList = new List<ZenroTorUdpDataClass>();
    //端口
    private int _port;
    //是否已打开端口
    private bool _IsOpenPort;
    //接收线程
    Thread RecvThread;
    //接收线程运行时，发送方等待的到达提示及其来源
    AutoResetEvent OkayEvent = new AutoResetEvent(false);
    /// <summary>
    /// Endpoint whose one-byte reply counts as the acknowledgement for the fragment in flight;
    /// SendData_Fun sets it and the receive thread compares against it.
    /// </summary>
    IPEndPoint OkayFrom;
    //接收到一个数据事件
    private OnRecvDataEventArgsHandler _onRecvData;
    //发送数据完成事件
    private OnSendFinishEventArgsHandler _onSendFinish;
    //发送数据发生错误
    private OnSendErrorEventArgsHandler _onSendError;
    //接收数据发生错误
    private OnReceiveErrorEventArgsHandler _onReceiveError;

#endregion

#region " 属性 "

    //循环发送长度 
    public int SendDataLength {
        get { return _SendDataLength; }
        // Must be positive: GetSendDataList divides by it, and zero throws DivideByZeroException
        // out of SendData.
        set { _SendDataLength = value; }
    }
    //端口
    public int Port {
        get { return _port; }
    }
    //是否已打开端口
    public bool IsOpenPort {
        get { return _IsOpenPort; }
    }

#endregion

#region " 构造函数 "

    public ZenroTorUdpClient()
    {
        _onRecvData = new OnRecvDataEventArgsHandler(this.ZenroTorUdpClient_OnRecvData);
        _onSendError = new OnSendErrorEventArgsHandler(this.ZenroTorUdpClient_OnSendError);
        _onSendFinish = new OnSendFinishEventArgsHandler(this.ZenroTorUdpClient_OnSendFinish);
        _onReceiveError = new OnReceiveErrorEventArgsHandler(this.ZenroTorUdpClient_OnReceiveError);
        // A failure to open is not thrown, so callers should check IsOpenPort.
        OpenPort();
    }
    public ZenroTorUdpClient(int port)
    {
        _onRecvData = new OnRecvDataEventArgsHandler(this.ZenroTorUdpClient_OnRecvData);
        _onSendError = new OnSendErrorEventArgsHandler(this.ZenroTorUdpClient_OnSendError);
        _onSendFinish = new OnSendFinishEventArgsHandler(this.ZenroTorUdpClient_OnSendFinish);
        _onReceiveError = new OnReceiveErrorEventArgsHandler(this.ZenroTorUdpClient_OnReceiveError);
        OpenPort(port);
    }

#endregion

#region " 事件区 "

    //接收到一个数据事件
    public delegate void OnRecvDataEventArgsHandler(object sender, ZenroTorUdpDataClass Recvdata);
    //接收到一个数据事件
    public event OnRecvDataEventArgsHandler OnRecvData {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onRecvData = (OnRecvDataEventArgsHandler)System.Delegate.Combine(this._onRecvData, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onRecvData = (OnRecvDataEventArgsHandler)System.Delegate.Remove(this._onRecvData, value);
        }
    }

    //发送数据完成事件
    public delegate void OnSendFinishEventArgsHandler(object sender, CysabexUdpSendData Senddata);
    //发送数据完成事件
    public event OnSendFinishEventArgsHandler OnSendFinish {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onSendFinish = (OnSendFinishEventArgsHandler)System.Delegate.Combine(this._onSendFinish, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onSendFinish = (OnSendFinishEventArgsHandler)System.Delegate.Remove(this._onSendFinish, value);
        }
    }

    //发送数据发生错误
    public delegate void OnSendErrorEventArgsHandler(object sender, CysabexUdpSendData Senddata);
    //发送数据发生错误
    public event OnSendErrorEventArgsHandler OnSendError {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onSendError = (OnSendErrorEventArgsHandler)System.Delegate.Combine(this._onSendError, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onSendError = (OnSendErrorEventArgsHandler)System.Delegate.Remove(this._onSendError, value);
        }
    }

    //接收数据错误
    public delegate void OnReceiveErrorEventArgsHandler(object sender, Exception ex);
    //接收数据发生错误
    public event OnReceiveErrorEventArgsHandler OnReceiveError {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add {
            this._onReceiveError = (OnReceiveErrorEventArgsHandler)System.Delegate.Combine(this._onReceiveError, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove {
            this._onReceiveError = (OnReceiveErrorEventArgsHandler)System.Delegate.Remove(this._onReceiveError, value);
        }
    }

#endregion

#region " 引发事件 "

    //接收到一个数据事件
    private void ZenroTorUdpClient_OnRecvData(object sender, ZenroTorUdpDataClass Sdata)
    {
    }

    //发送数据发生错误
    private void ZenroTorUdpClient_OnSendError(object sender, CysabexUdpSendData Senddata)
    {
    }

    //发送数据完成事件
    private void ZenroTorUdpClient_OnSendFinish(object sender, CysabexUdpSendData Senddata)
    {
    }

    //接收数据发生错误
    private void ZenroTorUdpClient_OnReceiveError(object sender, Exception ex)
    {
    }

#endregion

#region " 打开端口 "

    //自动分配端口
    private bool OpenPort()
    {
        int port = ZenroTorNetTools.GetNetNullPort();
        return OpenPort(port);
    }

    //指定端口
    private bool OpenPort(int port)
    {
        // If GetUdpClient returns null, IsOpenPort stays false and StartService refuses to start.
        _UdpClient = ZenroTorNetTools.GetUdpClient(port);
        if (_UdpClient != null) {
            _UdpClient.Client.SendTimeout = 1500;
            _IsOpenPort = true;
            _port = port;
            return true;
        }
        return false;
    }

    //初始化UDP发送端口
    public bool CreateChannel(string ip, int port)
    {
        IPAddress ipaddress = null;
        try {
            ipaddress = IPAddress.Parse(ip);
        }
        catch {
            return false;
        }
        //设置接收超时
        _UdpClient.Client.ReceiveTimeout = 500;
        //发送一位试试
        IPEndPoint ipend = new IPEndPoint(ipaddress, port);
        byte[] b = new byte[1];
        for (int i = 0; i < 30; i++) {
            try {
                _UdpClient.Send(b, b.Length, ipend);
                _UdpClient.Receive(ref ipend);
                // 0 means no timeout, and it is restored on both the success and failure paths.
                _UdpClient.Client.ReceiveTimeout = 0;
                return true;
            }
            catch {
                continue;
            }
        }
        _UdpClient.Client.ReceiveTimeout = 0;
        return false;
    }

#endregion

#region " 开始服务 "

    //启动服务
    public bool StartService()
    {
        // Calling this again aborts the previous receive thread first, so one thread reads the
        // socket; as a background thread it does not keep the process alive.
        if (!_IsOpenPort) {
            return false;
        }
        if (RecvThread != null) {
            RecvThread.Abort();
        }
        RecvThread = new Thread(new ThreadStart(RecvData));
        RecvThread.IsBackground = true;
        RecvThread.Start();
        return true;
    }

#endregion

#region " 接收数据 "

    //接收数据
    private void RecvData()
    {
        // The one-byte value 1 is the acknowledgement both sent below and recognised here.
        byte[] b = { Convert.ToByte(1) };
        _UdpClient.Client.ReceiveTimeout = 0;
        while (true) {
            try {
                IPEndPoint ipend = null;
                byte[] recvbuffer = _UdpClient.Receive(ref ipend);
                // A one-byte datagram of value 1 is always treated as an acknowledgement, never as
                // data; it releases the waiting sender only if it comes from OkayFrom, otherwise
                // it is dropped.
                if (recvbuffer.Length == 1 && recvbuffer[0] == 1) {
                    //发送数据时的到达提示，交给发送方
                    if (ipend.Equals(OkayFrom)) OkayEvent.Set();
                    continue;
                }
                object o = ObjectConvert.BytesToObject(recvbuffer, typeof(ZenroTorUdpDataItemClass));
                // Anything that does not deserialize to a fragment is reported and gets no
                // acknowledgement, so the sender will retry it.
                if (!(o is ZenroTorUdpDataItemClass)) {
                    Exception ex = new Exception("Net Data Is Error!");
                    _onReceiveError(this, ex);
                    continue;
                }
                // Acknowledged before filing and also for repeated fragments, so a sender whose
                // earlier acknowledgement was lost can move on.
                _UdpClient.Send(b, b.Length, ipend);
                ZenroTorUdpDataItemClass dataItem = (ZenroTorUdpDataItemClass)o;
                //加入列表
                AddRecvData(dataItem, ipend);
            }
            catch (Exception ex) {
                _onReceiveError(this, ex);
                // A 50 ms pause keeps a persisting failure from looping at full speed.
                Thread.Sleep(50);
            }
        }
    }

    //增加接收到的数据内容
    private void AddRecvData(ZenroTorUdpDataItemClass dataItem, IPEndPoint ipend)
    {
        // Fragments are grouped only by Id; FormIPEndPoint keeps the endpoint of the first
        // fragment.
        ZenroTorUdpDataClass dataClass = GetDataClass(dataItem.Id);
        if (dataClass == null) {
            dataClass = new ZenroTorUdpDataClass();
            dataClass.Id = dataItem.Id;
            dataClass.FormIPEndPoint = ipend;
            RecvDataList.Add(dataClass);
            dataClass.OnFinish += dataClass_OnFinish;
        }
        dataClass.AddDataItem(dataItem);
    }

    //根据ID获取数据内容块对象 
    private ZenroTorUdpDataClass GetDataClass(string id)
    {
        // A linear search; in this class RecvDataList is only touched on the receive thread,
        // through AddRecvData and the OnFinish handler.
        foreach (ZenroTorUdpDataClass item in RecvDataList) {
            if (item.Id == id) {
                return item;
            }
        }
        return null;
    }

    //接收数据完成
    private void dataClass_OnFinish(ZenroTorUdpDataClass sender)
    {
        //清除列表
        RecvDataList.Remove(sender);
        // The entry is already removed, so it no longer matches new fragments; handler exceptions
        // are swallowed so the receive loop keeps running.
        try {
            _onRecvData(this, sender);
        }
        catch {
        }
    }

#endregion

#region " 发送数据 "

    //发送数据
    public void SendData(byte[] send_byte, IPEndPoint ipend)
    {
        CysabexUdpSendData Sdi;
        Sdi = new CysabexUdpSendData();
        Sdi.SendByte = send_byte;
        Sdi.SendToIpendPoint = ipend;
        SendData(Sdi);
    }

    //发送数据
    public void SendData(CysabexUdpSendData Sdi)
    {
        SendData_Fun(Sdi);
    }

    //发送数据
    private void SendData_Fun(CysabexUdpSendData Sdi)
    {
        // Runs on the caller's thread and blocks until every fragment is acknowledged or sending
        // gives up.
        OkayFrom = Sdi.SendToIpendPoint;
        //无接收线程时设置接收超时
        if (RecvThread == null) {
            // Without a receive thread this method reads acknowledgements itself with a 1500 ms
            // limit; with one, it waits on OkayEvent for the same time.
            _UdpClient.Client.ReceiveTimeout = 1500;
        }
        //循环发送
        Queue<byte[]> listData = GetSendDataList(Sdi.SendByte);
        bool bFlag = true;
        byte[] SendData = null;
        int iErr = 0;
        // SendData holds the current fragment until it is acknowledged, so a failed attempt
        // resends the same bytes.
        while (listData.Count > 0 || SendData != null) {
            if (SendData == null) {
                SendData = listData.Dequeue();
            }
            try {
                // Reset before each send so an acknowledgement left over from an earlier fragment
                // is not counted for this one.
                OkayEvent.Reset();
                _UdpClient.Send(SendData, SendData.Length, Sdi.SendToIpendPoint);
                if (RecvThread != null) {
                    //到达提示由接收线程收下
                    if (!OkayEvent.WaitOne(1500)) throw new TimeoutException();
                }
                else {
                    IPEndPoint okayend = null;
                    _UdpClient.Receive(ref okayend);
                    // Here any datagram from the target counts as an acknowledgement; its content
                    // is not checked.
                    if (!okayend.Equals(Sdi.SendToIpendPoint)) throw new Exception("Net Data Is Error!");
                }
                iErr = 0;
                SendData = null;
                bFlag = true;
            }
            catch {
                bFlag = false;
                iErr += 1;
            }
            // iErr counts consecutive failures and every success clears it, so sending stops after
            // the 11th failed attempt on one fragment, each attempt taking up to about 1.5 s.
            if (iErr > 10) {
                bFlag = false;
                break;
            }
        }
        _UdpClient.Client.ReceiveTimeout = 0;
        //发送数据失败
        if (!bFlag) {
            // Exactly one of OnSendError or OnSendFinish fires, and exceptions from either handler
            // are swallowed.
            try {
                _onSendError(this, Sdi);
            }
            catch {
            }
            return;
        }
        //发送数据成功
        try {
            _onSendFinish(this, Sdi);
        }
        catch {
        }
    }

#endregion

#region " 获取发送数据列表 "

    /// <summary>
    /// The fragment count is the payload length divided by SendDataLength, rounded up, and all
    /// fragments share one fresh Guid Id. 2500 bytes at 1024 give three fragments starting at 0,
    /// 1024 and 2048, the last holding 452 bytes. An empty payload gives no fragments, so
    /// SendData_Fun reports success without sending.
    /// </summary>
    private Queue<byte[]> GetSendDataList(byte[] send_byte)
    {
        Queue<byte[]> listData = new Queue<byte[]>();
        int index = send_byte.Length / _SendDataLength;
        if (send_byte.Length % _SendDataLength != 0) {
            index += 1;
        }
        int countLenth = send_byte.Length;
        int startIndex = 0;
        string id = Guid.NewGuid().ToString("N");
        int i;
        for (i = 0; i < index; i++) {
            ZenroTorUdpDataItemClass SuDi;
            SuDi = new ZenroTorUdpDataItemClass();
            SuDi.Count = index;
            SuDi.CountLength = countLenth;
            SuDi.Id = id;
            SuDi.Index = i;
            SuDi.Start = startIndex;
            if (i == index - 1) {
                SuDi.DataByte = new byte[send_byte.Length - startIndex];
            }
            else {
                SuDi.DataByte = new byte[_SendDataLength];
            }
            Array.Copy(send_byte, SuDi.Start, SuDi.DataByte, 0, SuDi.DataByte.Length);
            // Fragments are queued already serialized, so a retry resends the identical datagram.
            listData.Enqueue(ObjectConvert.ObjectToBytes(SuDi));
            startIndex += SuDi.DataByte.Length;
        }
        return listData;
    }

#endregion

}

}
