using System;
using System.Collections.Generic;
using System.IO;

namespace LanriZo.Sound
{
    /// <summary>
    /// 先进先出的数据流：在末尾写入，从开头读出，可供写线程与设备回调线程同时使用
    /// </summary>
    public class FifoStream : Stream
    {
        private readonly Queue<byte> m_Data = new Queue<byte>();

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { lock (m_Data) return m_Data.Count; } }
        public override long Position { get { return 0; } set { throw new NotSupportedException(); } }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (m_Data)
            {
                for (int i = 0; i < count; i++) m_Data.Enqueue(buffer[offset + i]);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (m_Data)
            {
                int n = Math.Min(count, m_Data.Count);
                for (int i = 0; i < n; i++) buffer[offset + i] = m_Data.Dequeue();
                return n;
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
