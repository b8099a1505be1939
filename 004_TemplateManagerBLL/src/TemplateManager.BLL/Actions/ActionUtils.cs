using Briretro.BLL.Managers;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// What an action works with: the context, the web the template is applied to, the folder of the template's files
    /// and the application's services.
    /// </summary>
    public class ActionUtils
    {
        public ActionUtils(ILogger logger)
        {
            Logger = logger;
        }

        public ClientContext Context { get; set; }
        public Web Web { get; set; }
        public string TemplateRoot { get; set; }
        public ILogger Logger { get; }

        /// <summary>
        /// Replaces the template variables in the text: {Web.FullUrl} is the absolute URL of the web.
        /// </summary>
        public string ReplaceVariables(string value)
        {
            if (string.IsNullOrEmpty(value) || !value.Contains("{Web.FullUrl}"))
            {
                return value;
            }
            return value.Replace("{Web.FullUrl}", Web.EnsureProperty(w => w.Url));
        }
    }
}
