using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Manages custom style templates: listing them, updating or deleting one, bundling the styles
    /// and adding or removing a configuration for a configFilter.
    /// </summary>
    public interface IStyleTemplateManager
    {
        IEnumerable<UITemplate> GetCustomTemplatesFromFolder();
        UITemplate UpdateTemplate(UITemplate uiTemplate);
        void DeleteTemplate(string path);
        void BundleCustomStyles();
        void AddOrUpdateConfiguration(string configFilter);
        void RemoveConfiguration(string configFilter);
    }
}
