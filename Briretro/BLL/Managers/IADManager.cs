using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Briretro.IL;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Users, groups and roles of the on-premises Active Directory domains named by the settings ADDomain, ADUsername, ADPassword.
    /// </summary>
    public interface IADManager
    {
        /// <summary>
        /// Users are named by UPN or login name, and groups by Guid. VerifyConnection returns its
        /// outcome and gives its explanation through message.
        /// </summary>
        IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds);
        IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames);
        bool VerifyConnection(out string message);
        IEnumerable<UserDetails> GetAllUsers();
        AzureUser GetUser(string upn);
        IEnumerable<string> GetUsersGroupDisplayName(string upn);
        IEnumerable<AzureGroup> SearchGroups(string searchTerm);
        IEnumerable<AzureUser> SearchUsers(string searchTerm);
        bool UserIsInRole(string upn, IEnumerable<Guid> groupIds);
        bool UserIsInRole(string upn, Guid groupId);
        IEnumerable<Guid> UserRoles(string upn);
    }
}
