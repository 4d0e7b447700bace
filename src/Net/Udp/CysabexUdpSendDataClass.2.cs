using System;
using System.Collections.Generic;
using System.Threading;

namespace LanriZo.Net.Udp
{
    /// <summary>
    ///  UDP发送数据的类
    /// </summary>
    public class CysabexUdpSendDataClass
    {
        /// <summary>
        /// UDP的标识
        /// </summary>
        public string Id;

        /// <summary>
        /// 是不是正在工作
        /// </summary>
        public bool IsWork = true;

        /// <summary>
        /// 发送数据的函数
        /// </summary>
        public CysabexUdpSendData SendData;

        /// <summary>
        /// 发送列表
        /// </summary>
        public List<ZenroTorUdpDataItemClass> SendList;

        /// <summary>
        /// 发送失败
        /// </summary>
        public int ErrorNum;

        public CysabexUdpSendDataClass()
        {
            OnSendError += new OnSendErrorEventArgsHandler(CysabexUdpSendDataClass_OnSendError);
        }

        /// <summary>
        /// 移出一个项
        /// </summary>
        /// <param name="index"></param>
        public void RemoveItem(int index)
        {
            lock (SendList)
            {
                foreach (ZenroTorUdpDataItemClass item in SendList)
                {
                    if (item.Index != index) { continue; }
                    ErrorNum = 0;
                    SendList.Remove(item);
                    break;
                }
            }
        }
        private bool IsScanSend = false;
        /// <summary>
        /// 扫描需要是否要继续发送数据
        /// </summary>
        public void ScanSend()
        {
            if (IsScanSend) { return; }
            IsScanSend = true;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(ScanSend_Work));
        }

        private void ScanSend_Work(object obj)
        {
            while (IsWork)
            {
                int num = 0;
                lock (SendList)
                {
                    num = SendList.Count;
                }
                if (num == 0) { break; }
                bool IsOK = true;
                for (int i = 0; i < 1000; i++)
                {
                    System.Threading.Thread.Sleep(1);
                    lock (SendList)
                    {
                        if (SendList.Count != num) { IsOK = false; break; }
                    }
                }

                if (IsOK)
                {
                    try
                    {
                        onSendError(this);
                    }
                    catch
                    {
                    }
                }
            }
            IsScanSend = false;
        }

        #region 错误通知

        public delegate void OnSendErrorEventArgsHandler(CysabexUdpSendDataClass sender);

        private OnSendErrorEventArgsHandler onSendError;
        public event OnSendErrorEventArgsHandler OnSendError
        {
            add
            {
                lock (this) { onSendError += value; }
            }
            remove
            {
                lock (this) { onSendError -= value; }
            }
        }

        private void CysabexUdpSendDataClass_OnSendError(CysabexUdpSendDataClass sender)
        {

        }
        #endregion
    }
}
