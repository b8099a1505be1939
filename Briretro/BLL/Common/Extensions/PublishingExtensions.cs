/*
 * Adds a check on a SharePoint site collection for whether the publishing infrastructure feature
 * is active, by its feature definition id.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Common.Extensions
{
    public static class PublishingExtensions
    {
        /// <summary>The site collection feature "SharePoint Server Publishing Infrastructure".</summary>
        public static readonly Guid PublishingInfrastructureFeatureId = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");

        public static bool IsPublishingInfrastructureEnabled(this Site site)
        {
            // Loads the Features collection when it is not yet loaded, which can send a request to
            // the server.
            site.EnsureProperties(s => s.Features);
            return site.Features.Any(f => f.DefinitionId == PublishingInfrastructureFeatureId);
        }
    }
}
