using TemplateManager.BLL.Models;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;

// ReSharper disable InconsistentNaming

namespace TemplateManager.BLL.CreationLogic
{
    /// <summary>
    /// Both overloads report failure through SharepointSiteCreator.Result. Callers must check its
    /// success flag and read Error when it is false.
    /// </summary>
    public interface ISharepointSiteCreator
    {
        /// <summary>
        /// Opretter Sharepoint site
        /// </summary>
        /// <returns>Result object indikerer success/fejlslag. Hvis success == false da indeholder Error objektet fejlinformation</returns>
        Task<SharepointSiteCreator.Result> CreateAsync(SiteCreation siteCreation);

        /// <summary>
        /// Opretter Sharepoint site med et specifikt client Context
        /// </summary>
        /// <returns>Result object indikerer success/fejlslag. Hvis success == false da indeholder Error objektet fejlinformation</returns>
        Task<SharepointSiteCreator.Result> CreateAsync(SiteCreation siteCreation, ClientContext clientContext);
    }
}
