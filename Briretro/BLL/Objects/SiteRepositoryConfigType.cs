/*
 * Whether site repository configuration is off or uses site collections.
 */
namespace Briretro.BLL.Objects
{
    public enum SiteRepositoryConfigType
    {
        None,
        SiteCollections
    }
}
