namespace TemplateManager.BLL.Models
{
    /// <summary>A request to create a SharePoint site (ISharepointSiteCreator's parameter; declared only).</summary>
    public class SiteCreation
    {
    }
}
