/*
 * A serializable directory user with its id, names, email, department and whether the account is
 * enabled.
 */
using System;

namespace Briretro.BLL.Objects
{
    [Serializable]
    public class AzureUser
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string PrincipalName { get; set; }
        public string Department { get; set; }
        public bool Enabled { get; set; }
    }
}
