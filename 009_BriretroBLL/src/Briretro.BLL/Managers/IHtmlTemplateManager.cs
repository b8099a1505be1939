namespace Briretro.BLL.Managers
{
    public interface IHtmlTemplateManager
    {
        string GetTemplatesFileContent(bool useCache);
    }
}
