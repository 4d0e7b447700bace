/*
 * Reassembles one message from the chunks that share its Id. The first chunk passed to AddDataItem
 * sizes DataByte from its CountLength and marks every index from 0 to Count-1 as missing. Each
 * chunk is copied to its Start offset and its index is struck off, and when none remain OnFinish
 * is raised with this object. Dispose zeroes and drops the buffer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
namespace LanriZo.Net.Udp
{
    /// <summary>
    /// 收到的数据对象
    /// </summary>
    public class ZenroTorUdpDataClass
    {
        /// <summary>
        /// id号
        /// </summary>
        public string Id;
        /// <summary>
        /// 数据字节
        /// </summary>
        public byte[] DataByte;
        /// <summary>
        /// 表明该数据属于哪个连接对象
        /// </summary>
        public IPEndPoint FormIPEndPoint;
        /// <summary>
        /// 如果那个类接受完成的委托
        /// </summary>
        /// <param name="sender"></param>
        public delegate void OnFinishEventArgsHandler(ZenroTorUdpDataClass sender);
        /// <summary>
        /// 如果那个类接受完成的委托
        /// </summary>
        private OnFinishEventArgsHandler OnFinishEventArgs;
        /// <summary>
        /// 如果那个类接受完成的委托
        /// </summary>
        public event OnFinishEventArgsHandler OnFinish
        {
            add { OnFinishEventArgs += value; }
            remove { OnFinishEventArgs -= value; }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public ZenroTorUdpDataClass()
        {
            //注册对象
            OnFinishEventArgs += new OnFinishEventArgsHandler(ZenroTorUdpDataClass_OnFinish);
        }

        /// <summary>
        /// Empty default handler registered in the constructor, so OnFinishEventArgs is never null
        /// when AddDataItem invokes it.
        /// </summary>
        void ZenroTorUdpDataClass_OnFinish(ZenroTorUdpDataClass sender)
        {
        }

        /// <summary>
        /// 这里数据库的元素队列
        /// </summary>
        private List<int> NotDataItemIndex = new List<int>();
        /// <summary>
        /// Keeps each added chunk, repeats included, until Dispose clears it.
        /// </summary>
        private List<ZenroTorUdpDataItemClass> DataItemList = new List<ZenroTorUdpDataItemClass>();
        /// <summary>
        /// 添加数据库
        /// </summary>
        /// <param name="dataItem">数据库元素</param>
        public void AddDataItem(ZenroTorUdpDataItemClass dataItem)
        {
            if (DataByte == null)
            {
                // The size comes from whichever chunk arrives first, which may have any index;
                // every chunk the sender builds for a message carries the same Count and
                // CountLength.
                DataByte = new byte[dataItem.CountLength];
                for (int i = 0; i < dataItem.Count; i++)
                {
                    NotDataItemIndex.Add(i);
                }
            }
            DataItemList.Add(dataItem);
            // Chunks may arrive in any order, because each is placed at its own Start offset.
            Array.Copy(dataItem.DataByte, 0, DataByte, dataItem.Start, dataItem.DataByte.Length);
            // Removing an index that is already struck off does nothing, so a repeated chunk only
            // rewrites its bytes.
            NotDataItemIndex.Remove(dataItem.Index);
            if (IsFinish)
            {
                OnFinishEventArgs(this);
            }
        }
        /// <summary>
        /// Also true before any chunk is added, since the missing list starts empty.
        /// </summary>
        public bool IsFinish { get { return NotDataItemIndex.Count == 0; } }
        public void Dispose()
        {
            // Nothing to clear if no chunk ever arrived.
            if (DataByte == null)
            {
                return;
            }
            Array.Clear(DataByte, 0, DataByte.Length);
            DataByte = null;
            DataItemList.Clear();
        }
    }
}
