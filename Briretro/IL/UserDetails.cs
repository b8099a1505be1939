using System;

namespace Briretro.IL
{
    /// <summary>
    /// A directory user as IADManager lists them.
    /// </summary>
    public class UserDetails
    {
        public string displayName { get; set; }
        public string userPrincipalName { get; set; }
        public string domainAndSamAccount { get; set; }
        public string mail { get; set; }
        /// <summary>
        /// A Guid is never null; an unset objectId is Guid.Empty.
        /// </summary>
        public Guid objectId { get; set; }
        public bool accountEnabled { get; set; }
    }
}
