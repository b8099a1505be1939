namespace Briretro.BLL.Managers
{
    public interface IAppSettingsManager
    {
        string AppUrl { get; }
        string BlobUrl { get; }
        string ClientId { get; }
        string GetAppSetting(string key);
    }
}
