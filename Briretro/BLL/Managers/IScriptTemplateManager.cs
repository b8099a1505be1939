/*
 * Manages custom script templates: listing them, updating or deleting one, bundling the scripts
 * and adding or removing a configuration for a configFilter.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IScriptTemplateManager
    {
        IEnumerable<UITemplate> GetCustomTemplatesFromFolder();
        UITemplate UpdateTemplate(UITemplate uiTemplate);
        void DeleteTemplate(string path);
        void BundleCustomScripts();
        void AddOrUpdateConfiguration(string configFilter);
        void RemoveConfiguration(string configFilter);
    }
}
