using System.Collections.Generic;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.TemplateLogic
{
    /// <summary>
    /// Bestemmer hvad der må oprettes ud fra skabelon inddeling
    /// </summary>
    public interface ITemplateLimiter
    {
        /// <summary>
        /// Hent skabelon "grænser"
        /// </summary>
        /// <returns></returns>
        List<string> GetTemplateLimitationsForWeb(Web web);
    }
}
