using System;
using Microsoft.SharePoint.Client;
using TemplateManager.BLL.Models;

namespace TemplateManager.BLL.CreationLogic
{
    /// <summary>
    /// Status and errors are read by web id, but ApplyWithClientContext and SetStatusError take a
    /// process id. Callers must pass the right kind of id to each method.
    /// </summary>
    public interface IApplyTemplateHandler
    {
        /// <summary>
        /// Anvender skabelon på et site
        /// </summary>
        /// <param name="web"></param>
        /// <param name="applyTemplate"></param>
        void Apply(Web web, ApplyTemplate applyTemplate);
        
        /// <summary>
        /// Anvender en skabelon på et indelt site i form af request context
        /// </summary>
        /// <param name="clientContext"></param>
        /// <param name="web"></param>
        /// <param name="applyTemplate"></param>
        /// <param name="processId"></param>
        void ApplyWithClientContext(ClientContext clientContext, Web web, ApplyTemplate applyTemplate, Guid processId);

        /// <summary>
        /// Henter procent status på oprettelse af et site med et bestemt id
        /// </summary>
        /// <returns></returns>
        int GetStatusPercent(Guid webId); 
        
        /// <summary>
        /// Henter eventuel fejl på oprettelse af et site med et bestemt id
        /// </summary>
        /// <returns></returns>
        string GetStatusError(Guid webId);
        
        /// <summary>
        /// Angiver at en fejl er opstået med et bestemt proces id
        /// </summary>
        /// <returns></returns>
        void SetStatusError(Guid processId, string errorMessage);

    }
}
