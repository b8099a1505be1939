/*
 * A cache entry that stores its value as BinaryFormatter bytes together with its key and UTC
 * creation time, and that can serialize itself whole the same way. The value's type and every
 * object it references must be marked Serializable, or the constructor throws.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Briretro.DAL.EF.DAL
{
    [Serializable]
    public class Cache
    {
        public Cache()
        {
        }

        public Cache(string key, object value)
        {
            Key = key;
            Value = ToBytes(value);
            Created = DateTime.UtcNow;
        }

        public string Key { get; set; }
        public byte[] Value { get; set; }
        public DateTime Created { get; set; }

        public byte[] Serialize()
        {
            return ToBytes(this);
        }

        /// <summary>
        /// T must match the stored value's type, or the cast throws InvalidCastException.
        /// </summary>
        public T DeserializeValue<T>()
        {
            using (var stream = new MemoryStream(Value))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        private static byte[] ToBytes(object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }
}
