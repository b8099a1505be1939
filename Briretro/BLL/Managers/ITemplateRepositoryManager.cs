using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Managers
{
    public interface ITemplateRepositoryManager
    {
        /// <summary>
        /// templateName selects the template applied to site and web.
        /// </summary>
        void ApplyTemplate(string templateName, ClientContext clientContext, Site site, Web web);
    }
}
