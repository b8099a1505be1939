/*
 * Gives the HTML templates of the modules, as one script or as a folder's list.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IHtmlTemplateManager
    {
        string GetTemplatesFileContent(bool useCache);
        IEnumerable<HtmlTemplate> GetTemplates(bool useCache, string folder, bool includeSubfolders, bool withContent);
    }
}
