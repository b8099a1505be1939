using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Noticeboard.IL
{
    /// <summary>
    /// Lets the Noticeboard follow BusinessApp: BusinessApp reports here when the roles of a site's web are updated,
    /// with the principals whose roles may read and write the noticeboard, and the registered callbacks are called.
    /// </summary>
    public class BusinessAppIntegration
    {
        /// <summary>
        /// Callbacks run in registration order; none are ever removed, so registering one twice
        /// calls it twice.
        /// </summary>
        private readonly List<Action<Guid, IEnumerable<PrincipalDto>, IEnumerable<PrincipalDto>>> _rolesUpdatedCallbacks = new List<Action<Guid, IEnumerable<PrincipalDto>, IEnumerable<PrincipalDto>>>();

        public void RegisterCallbackForRolesUpdated(Action<Guid, IEnumerable<PrincipalDto>, IEnumerable<PrincipalDto>> callback)
        {
            _rolesUpdatedCallbacks.Add(callback);
        }

        public void RolesUpdated(Guid webId, IEnumerable<PrincipalDto> readPrincipals, IEnumerable<PrincipalDto> writePrincipals)
        {
            // Callbacks run synchronously on the caller's thread; an exception in one skips the
            // rest and reaches the caller.
            _rolesUpdatedCallbacks.ForEach(callback => callback(webId, readPrincipals, writePrincipals));
        }
    }
}
