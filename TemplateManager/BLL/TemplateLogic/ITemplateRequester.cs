using System.Collections.Generic;

namespace TemplateManager.BLL.TemplateLogic
{
    /// <summary>
    /// GetAllPartnerTemplates already includes the factory templates and those from
    /// GetAllCustomTemplates, so merging it with either would list those templates twice. Look
    /// templates up by name with GetTemplateByName or by path with GetTemplate.
    /// </summary>
    public interface ITemplateRequester
    {

        /// <summary>
        /// Henter fabriksindstillinger, altså dem som er stillet til rådighed som standard
        /// </summary>
        /// <returns></returns>
        List<ActionSet> GetAllMeldeviaTemplates();
        
        /// <summary>
        /// Henter fabriksindstillinger og de skabeloner partner har oprettet
        /// </summary>
        /// <returns></returns>
        List<ActionSet> GetAllPartnerTemplates();

        /// <summary>
        /// Henter skabeloner fra Sharepoint liste eller libary 
        /// </summary>
        /// <param name="templateDir">Indeholder skabelon liste side url eller url til libary</param>
        /// <returns></returns>
        List<ActionSet> GetAllTemplates(string templateDir);

        /// <summary>
        /// hent skabelon m/handlin
        /// </summary>
        /// <param name="templateName">Skabelonnavn</param>
        /// <returns>Skabelon med handlinger foretaget for skabelon</returns>
        ActionSet GetTemplateByName(string templateName);


        /// <summary>
        /// Finder en skabelon givet sti til skabelon
        /// </summary>
        /// <param name="templatePath"></param>
        /// <returns></returns>
        ActionSet GetTemplate(string templatePath);

        /// <summary>
        /// Henter kun skabeloner som partner har oprettet
        /// </summary>
        /// <returns></returns>
        List<ActionSet> GetAllCustomTemplates();

        /// <summary>
        /// Hent alle sideskabeloner
        /// </summary>
        /// <returns></returns>
        List<string> GetPageTemplates();
    }
}
