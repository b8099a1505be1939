// Stand-in for SharePoint Online CSOM (tenant administration): who a site collection's content may be shared with.
namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public enum SharingCapabilities
    {
        Disabled = 0,
        ExternalUserSharingOnly = 1
    }
}
