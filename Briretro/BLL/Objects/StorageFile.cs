/*
 * A stored file held wholly in memory as its raw bytes.
 */
namespace Briretro.BLL.Objects
{
    public class StorageFile
    {
        public byte[] Content { get; set; }
    }
}
