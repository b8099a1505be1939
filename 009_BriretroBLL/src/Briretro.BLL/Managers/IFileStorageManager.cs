using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IFileStorageManager
    {
        StorageFile GetFile(string path);
    }
}
