/*
 * A site role, identified by its internal name, with the principals that hold it.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects
{
    public class SiteRoleDto
    {
        public string InternalName { get; set; }
        public IEnumerable<SiteRolePrincipalDto> Principals { get; set; }
    }
}
