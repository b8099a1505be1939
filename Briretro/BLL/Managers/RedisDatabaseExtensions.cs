using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using StackExchange.Redis;

namespace Briretro.BLL.Managers
{
    public static class RedisDatabaseExtensions
    {
        /// <summary>
        /// Reads a value stored with BinaryFormatter, or null when the key is missing.
        /// </summary>
        public static object Get(this IDatabase database, string key)
        {
            // A missing key converts to a null array.
            byte[] value = database.StringGet(key);
            if (value == null)
            {
                return null;
            }
            using (var stream = new MemoryStream(value))
            {
                // The bytes must hold one BinaryFormatter graph whose types load in this process.
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
