/*
 * Holds the send state for one UDP peer: its Id, a list of pending items, and an error counter.
 * ScanSend starts a watcher on the thread pool that raises OnSendError whenever the list's item
 * count stays the same for about a second. The watcher stops once the list is empty or IsWork is
 * false. RemoveItem takes an acknowledged item off the list by its Index and resets ErrorNum.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace LanriZo.Net.Udp
{
    public class CysabexUdpSendDataClass
    {
        public String Id;//本UDP客户Id
        public CysabexUdpSendData SendData;//发送数据信息
        /// <summary>
        /// Not created by this class; it must be assigned before RemoveItem or ScanSend, because
        /// locking on null throws ArgumentNullException.
        /// </summary>
        public List<ZenroTorUdpDataItemClass> SendList;//发送列表
        public Int32 ErrorNum;//发送错误数量
        public bool IsWork = true;//标志是否继续运行
        /// <summary>
        /// Set while a watcher runs so that a second ScanSend call returns without starting
        /// another. The watcher clears it when it exits.
        /// </summary>
        private Boolean IsScanSend = false;//单线程扫描
        public CysabexUdpSendDataClass()
        {
            OnSendError += new OnSendErrorEventArgsHandler(CysabexUdpSendDataClass_OnSendError);
        }
        #region 删除指定编号的发送列表项
        /// <summary>
        /// 删除指定编号的发送列表项
        /// </summary>
        /// <param name="index">指定编号</param>
        public void RemoveItem(Int32 index)
        {
            lock (SendList)
            {
                // Only the first item with a matching Index is removed. The break also ends the
                // foreach before it could go on over the changed list.
                foreach (ZenroTorUdpDataItemClass item in SendList)
                {
                    if (item.Index == index)
                    {
                        // A removed item counts as progress, so the error counter is reset.
                        ErrorNum = 0;
                        SendList.Remove(item);
                        break;
                    }
                }
            }
            return;
        }
        #endregion

        #region 开启一个后台工作线程，动态监视发送列表中项数的变化
        /// <summary>
        /// 开启一个后台工作线程，动态监视发送列表中项数的变化
        /// </summary>
        public void ScanSend()
        {
            if (IsScanSend)
                return;
            IsScanSend = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(ScanSend_Work));
        }
        #endregion

        #region 监视发送列表中项数变化
        /// <summary>
        /// 监视发送列表中项数变化
        /// </summary>
        /// <param name="obj"></param>
        private void ScanSend_Work(Object obj)
        {
            while (IsWork)
            {
                int ct = 0;
                lock (SendList)
                {
                    ct = SendList.Count;
                }
                // An empty list ends the watcher. ScanSend must be called again after new items
                // are added.
                if (ct == 0)//如果发送列表中无项
                    break;//则退出监视
                bool IsSame = true;//默认相同
                // About 1000 one-millisecond sleeps, at least a second and often longer because of
                // timer resolution. Any change in the count stops the wait early, and the next
                // pass uses the new count as its baseline.
                for (int i = 0; i < 1000; i++)
                {
                    Thread.Sleep(1);
                    lock (SendList)
                    {
                        if (SendList.Count != ct)
                        {
                            IsSame = false;
                            break;
                        }
                    }
                }
                // Example: a count that stays at 5 for the whole wait raises OnSendError, and it
                // is raised again after each following unchanged second until the count changes.
                if (IsSame)
                {
                    try
                    {
                        // Handler exceptions are swallowed so the watcher keeps running.
                        _OnSendError(this);
                    }
                    catch
                    {
                    }
                }
            }
            IsScanSend = false;
        }
        #endregion

        #region OnSendError 当发送列表内发车出错误时
        /// <summary>
        /// 当发送列表内发车出错误时
        /// </summary>
        /// <param name="sender"></param>
        public delegate void OnSendErrorEventArgsHandler(CysabexUdpSendDataClass sender);
        private OnSendErrorEventArgsHandler _OnSendError;
        public event OnSendErrorEventArgsHandler OnSendError
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _OnSendError += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _OnSendError -= value; }
        }
        /// <summary>
        /// The empty private handler keeps _OnSendError non-null when the watcher calls it
        /// directly.
        /// </summary>
        void CysabexUdpSendDataClass_OnSendError(CysabexUdpSendDataClass sender)
        {
        }
        #endregion
    }
}
