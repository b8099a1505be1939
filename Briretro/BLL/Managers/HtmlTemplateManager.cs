using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Briretro.BLL.Objects;
using Newtonsoft.Json;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The HTML templates of the modules: the .html files under a "Templates" folder of ~/Modules/{module}/,
    /// named by their path below ~/Modules/ (e.g. "Noticeboard/Templates/ViewTemplates/Webpart/Overview/default.html").
    /// They are read from the files each time.
    /// </summary>
    public class HtmlTemplateManager : IHtmlTemplateManager
    {
        public const string ModulesFolder = "~/Modules";

        /// <summary>
        /// Every template as a script setting meldeviaTemplates, an object of template name and HTML.
        /// </summary>
        public string GetTemplatesFileContent(bool useCache)
        {
            var folder = HostingEnvironment.MapPath(ModulesFolder);
            // Paths become relative to ~/Modules with forward slashes. A file counts only when
            // some folder segment is exactly "Templates", compared case-sensitively.
            var templates = !Directory.Exists(folder) ? Enumerable.Empty<string>() : Directory.EnumerateFiles(folder, "*.html", SearchOption.AllDirectories)
                .Select(x => x.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(x => x.Split('/').Contains("Templates"))
                .OrderBy(x => x);
            // Sorting keeps the script identical between calls. Relative paths are unique, so
            // ToDictionary meets no duplicate key.
            return "var meldeviaTemplates = " + JsonConvert.SerializeObject(templates.ToDictionary(x => x, x => File.ReadAllText(Path.Combine(folder, x)))) + ";";
        }

        /// <summary>
        /// The template files of a folder below ~/Modules/ (e.g. "CourseManagement/Templates/EmailTemplates/"), and of its
        /// sub-folders when includeSubfolders, named by their file name; with their content when withContent.
        /// </summary>
        public IEnumerable<HtmlTemplate> GetTemplates(bool useCache, string folder, bool includeSubfolders, bool withContent)
        {
            // folder is appended after a slash, e.g. "CourseManagement/Templates/EmailTemplates/".
            var path = HostingEnvironment.MapPath(ModulesFolder + "/" + folder);
            // Every file type is returned, not only .html, and a missing folder gives an empty
            // list. Equal file names in different sub-folders give entries with equal Name.
            return !Directory.Exists(path) ? Enumerable.Empty<HtmlTemplate>() : Directory.EnumerateFiles(path, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(x => new HtmlTemplate { Name = Path.GetFileName(x), Content = withContent ? File.ReadAllText(x) : null })
                .ToList();
        }
    }
}
