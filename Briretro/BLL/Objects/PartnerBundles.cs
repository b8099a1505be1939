/*
 * An empty class that declares no members and carries no data.
 */
namespace Briretro.BLL.Objects
{
    public class PartnerBundles
    {
    }
}
