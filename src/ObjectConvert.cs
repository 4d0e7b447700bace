using System;
using System.IO;
using System.Runtime.Serialization;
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

        /// <summary>
        /// 将字节数组还原为指定类型的对象，数据中含有其他类型时抛出SerializationException
        /// </summary>
        public static object BytesToObject(byte[] bytes, Type type)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new OneTypeBinder(type);
                return bf.Deserialize(ms);
            }
        }

        private class OneTypeBinder : SerializationBinder
        {
            private readonly Type _type;
            public OneTypeBinder(Type type) { _type = type; }
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == _type.FullName && assemblyName == _type.Assembly.FullName)
                {
                    return _type;
                }
                throw new SerializationException(typeName);
            }
        }
    }
}
