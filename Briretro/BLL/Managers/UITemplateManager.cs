/*
 * Stores custom templates as JSON files in file storage and builds bundle files from them, with
 * one bundle per configuration filter. The filters are read from elements of the Meldevia
 * configuration XML, and the element name, folder, bundle name and extension come from the derived
 * class. Changes to a template do not rebuild the bundles themselves. Adding a configuration does
 * rebuild them, and removing one deletes only its own bundle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Briretro.BLL.Objects;
using Newtonsoft.Json;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Custom templates kept as files in {directory}/Templates of the file storage. Bundling writes, for the default
    /// configuration and for each configuration filter of the Meldevia configuration, the file its bundle page serves:
    /// the templates of that filter after those of every filter.
    /// </summary>
    public abstract class UITemplateManager
    {
        private readonly IFileStorageManager _fileStorageManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly string _directory;
        private readonly string _bundleName;
        private readonly string _extension;
        private readonly string _configurationElement;

        protected UITemplateManager(IFileStorageManager fileStorageManager, IConfigurationManager configurationManager, string directory, string bundleName, string extension, string configurationElement)
        {
            _fileStorageManager = fileStorageManager;
            _configurationManager = configurationManager;
            _directory = directory;
            _bundleName = bundleName;
            _extension = extension;
            _configurationElement = configurationElement;
        }

        public IEnumerable<UITemplate> GetCustomTemplatesFromFolder()
        {
            return _fileStorageManager.GetFilePaths(_directory + "/Templates")
                .Select(path => JsonConvert.DeserializeObject<UITemplate>(Encoding.UTF8.GetString(_fileStorageManager.GetFile(path).Content)))
                .OrderBy(x => x.Name)
                .ToList();
        }

        public UITemplate UpdateTemplate(UITemplate uiTemplate)
        {
            if (string.IsNullOrEmpty(uiTemplate.Path))
            {
                // A template without a path gets one made from its name. For example, My Header!
                // becomes My-Header-, then my-header. A template without a name gets a GUID.
                uiTemplate.Path = Regex.Replace(uiTemplate.Name ?? Guid.NewGuid().ToString(), @"[^\w\-]+", "-").Trim('-').ToLowerInvariant();
            }
            _fileStorageManager.SaveFile(TemplatePath(uiTemplate.Path), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(uiTemplate)));
            return uiTemplate;
        }

        public void DeleteTemplate(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                _fileStorageManager.DeleteFile(TemplatePath(path));
            }
        }

        public void AddOrUpdateConfiguration(string configFilter)
        {
            var configuration = _configurationManager.GetMeldeviaConfiguration(false, true);
            // An element is added only when no element has this filter yet. Bundling runs either
            // way.
            if (!Configurations(configuration, configFilter).Any())
            {
                configuration.Root.Add(new XElement(_configurationElement, new XAttribute("configFilter", configFilter)));
                _configurationManager.SaveMeldeviaConfiguration(configuration);
            }
            Bundle();
        }

        public void RemoveConfiguration(string configFilter)
        {
            var configuration = _configurationManager.GetMeldeviaConfiguration(false, true);
            // Configurations returns a list, so these elements can be removed from the document
            // without changing a live enumeration.
            Configurations(configuration, configFilter).Remove();
            _configurationManager.SaveMeldeviaConfiguration(configuration);
            _fileStorageManager.DeleteFile(BundlePath(configFilter));
        }

        protected void Bundle()
        {
            var templates = GetCustomTemplatesFromFolder().ToList();
            var filters = _configurationManager.GetMeldeviaConfiguration(false, true).Root.Elements(_configurationElement).Select(x => (string)x.Attribute("configFilter"));
            // The empty filter stands for the default bundle. Distinct keeps a repeated filter
            // from being written twice.
            foreach (var filter in new[] { "" }.Concat(filters).Distinct())
            {
                // The default bundle holds only the templates without a filter. A filter's bundle
                // holds those same templates first, then the templates with exactly that filter,
                // joined by new lines.
                var content = string.Join(Environment.NewLine, templates.Where(x => string.IsNullOrEmpty(x.ConfigFilter)).Concat(templates.Where(x => x.ConfigFilter == filter && filter != "")).Select(x => x.Content));
                _fileStorageManager.SaveFile(BundlePath(filter), Encoding.UTF8.GetBytes(content));
            }
        }

        private IEnumerable<XElement> Configurations(XDocument configuration, string configFilter)
        {
            // Elements that have no configFilter attribute match only a null filter.
            return configuration.Root.Elements(_configurationElement).Where(x => (string)x.Attribute("configFilter") == configFilter).ToList();
        }

        private string TemplatePath(string path)
        {
            return _directory + "/Templates/" + path;
        }

        private string BundlePath(string configFilter)
        {
            // The filter is URL-encoded into the file name. The empty filter gives, for example,
            // CustomJavascript/customscripts.js.
            return _directory + "/" + _bundleName + HttpUtility.UrlEncode(configFilter) + _extension;
        }
    }
}
