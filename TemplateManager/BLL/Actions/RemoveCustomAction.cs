/*
 * Declares a provisioning action type with no members or overrides of its own.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;

    public class RemoveCustomAction : SiteProvisioningAction
    {
    }
}
