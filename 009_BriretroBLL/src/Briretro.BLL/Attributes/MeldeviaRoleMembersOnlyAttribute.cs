using System;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class MeldeviaRoleMembersOnlyAttribute : Attribute
    {
        public MeldeviaRoleMembersOnlyAttribute(params MeldeviaRole[] roles)
        {
            Roles = roles;
        }

        public MeldeviaRole[] Roles { get; }
    }
}
