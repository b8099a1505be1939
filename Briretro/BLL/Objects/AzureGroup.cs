/*
 * A serializable directory group with its id, display name and member users.
 */
using System;
using System.Collections.Generic;

namespace Briretro.BLL.Objects
{
    [Serializable]
    public class AzureGroup
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public List<AzureUser> Users { get; set; }
    }
}
