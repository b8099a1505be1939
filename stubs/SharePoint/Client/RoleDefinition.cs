// Stand-in for SharePoint Online CSOM, kept in memory: the permission levels (role definitions) of a site collection
// (the state's "roleDefinitions" of a site).
namespace Microsoft.SharePoint.Client
{
    public enum RoleType
    {
        None = 0,
        Guest = 1,
        Reader = 2,
        Contributor = 3,
        WebDesigner = 4,
        Administrator = 5,
        Editor = 6
    }
}
