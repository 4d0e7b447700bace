using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace LanriZo
{
    /// <summary>
    /// 对象与二进制转换(系列化)
    /// </summary>
    public static class ObjectConvert
    {
        /// <summary>
        /// 将可系列化的对象转换为字节数组
        /// </summary>
        public static byte[] ObjectToBytes(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 将字节数组还原为对象
        /// </summary>
        public static object BytesToObject(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }
    }
}
