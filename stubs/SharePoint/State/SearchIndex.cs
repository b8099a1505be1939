// Stand-in for SharePoint Online search, kept in memory: the search documents of the tenant state, each a set of
// managed properties. The people result source holds the user profiles; every other source the site content.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.SharePoint
{
    internal sealed class SearchDocument
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Documents with the same key are duplicates (TrimDuplicates keeps the first); null: no duplicates.</summary>
        public string DuplicateKey { get; set; }
    }

    internal static class SearchIndex
    {
        public static readonly Guid PeopleSourceId = new Guid("b09a7990-05ea-4af9-81ef-edfab16c4e31");

        public static IEnumerable<SearchDocument> Documents(SharePointState state, Guid sourceId)
        {
            return sourceId == PeopleSourceId ? People(state) : Content(state);
        }

        /// <summary>
        /// A user profile: AccountName, PreferredName, UserName, WorkEmail, PictureURL, Path (the profile page),
        /// SPS-UserType (1 for a guest, whose upn holds #EXT#) and contentclass, then the profile's own properties.
        /// </summary>
        private static IEnumerable<SearchDocument> People(SharePointState state)
        {
            foreach (TenantUserData user in state.Users)
            {
                var document = new SearchDocument();
                var properties = document.Properties;
                properties["AccountName"] = user.LoginName;
                properties["PreferredName"] = user.DisplayName;
                properties["UserName"] = user.Upn;
                properties["WorkEmail"] = user.Email;
                properties["PictureURL"] = user.PictureUrl;
                properties["Path"] = state.MySiteHost() + "/Person.aspx?accountname=" + Uri.EscapeDataString(user.LoginName);
                properties["SPS-UserType"] = (user.Upn ?? "").IndexOf("#EXT#", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
                properties["contentclass"] = "urn:content-class:SPSPeople";
                foreach (var property in user.Properties)
                {
                    properties[property.Key] = property.Value;
                }
                yield return document;
            }
        }

        /// <summary>The site content: each web (contentclass STS_Web).</summary>
        private static IEnumerable<SearchDocument> Content(SharePointState state)
        {
            foreach (SiteData site in state.Sites)
            {
                foreach (WebData web in SharePointState.AllWebs(site.RootWeb))
                {
                    var document = new SearchDocument();
                    var properties = document.Properties;
                    properties["Title"] = web.Title;
                    properties["Path"] = state.WebUrl(web);
                    properties["SPWebUrl"] = state.WebUrl(web);
                    properties["SPSiteUrl"] = site.Url.TrimEnd('/');
                    properties["SiteId"] = site.Id.ToString();
                    properties["WebId"] = web.Id.ToString();
                    properties["contentclass"] = "STS_Web";
                    yield return document;
                }
            }
        }
    }
}
