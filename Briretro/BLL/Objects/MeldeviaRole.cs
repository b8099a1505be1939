/*
 * Names Meldevia's roles; Permissions groups four of them as admin roles and three as module
 * roles.
 */
namespace Briretro.BLL.Objects
{
    public enum MeldeviaRole
    {
        Admin_Global_Admin,
        Admin_Sitecollections_Admin,
        Modules_Global_Any,
        MeldeviaTenantAdmin,
        MeldeviaSiteAdmin,
        MeldeviaPageManagment,
        MeldeviaCustomModuleManager,
        OrganizationOwner,
        OrganizationContributor,
        InstanceSuperAdmin,
        Manager
    }
}
