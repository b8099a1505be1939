// Stand-in for SharePoint Online search, kept in memory: the search documents of the tenant state, each a set of
// managed properties. The people result source holds the user profiles; every other source the site content.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;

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

        /// <summary>
        /// The site content: each web (contentclass STS_Web) and each item and file of its lists that are not hidden: the item's
        /// field values by internal name (a user or lookup as "email | name"), then Title, Path, ContentTypeId, Author,
        /// Created, LastModifiedTime, SiteId, WebId, ListId, ListItemID, SPSiteUrl, SPWebUrl, contentclass, and for a file
        /// Filename, FileExtension, FileType, Size, IsDocument and UIVersionString. Files with the same content are duplicates.
        /// </summary>
        private static IEnumerable<SearchDocument> Content(SharePointState state)
        {
            foreach (SiteData site in state.Sites)
            {
                Uri siteUri = new Uri(site.Url);
                string host = siteUri.Scheme + "://" + siteUri.Authority;
                foreach (WebData web in SharePointState.AllWebs(site.RootWeb))
                {
                    var document = new SearchDocument();
                    Builtins(document.Properties, state, site, web, web.Title, state.WebUrl(web), "STS_Web");
                    yield return document;
                    foreach (ListData list in web.Lists.Where(l => !l.Hidden))
                    {
                        foreach (ListItemData item in list.Items.Where(i => i.Type != FileSystemObjectType.Folder))
                        {
                            var entry = state.Entry(web, list, item);
                            var itemDocument = new SearchDocument();
                            var properties = itemDocument.Properties;
                            foreach (var value in item.Values)
                            {
                                properties[value.Key] = Value(value.Value);
                            }
                            string path = host + (item.File != null ? entry.Url : SharePointState.ListUrl(web, list) + "/DispForm.aspx?ID=" + item.Id);
                            Builtins(properties, state, site, web, properties.TryGetValue("Title", out object title) && title != null ? title : item.Name,
                                path, ContentClass(list.TemplateType));
                            properties["ListId"] = list.Id.ToString();
                            properties["ListItemID"] = item.Id;
                            properties["LastModifiedTime"] = properties.TryGetValue("Modified", out object modified) ? modified : null;
                            properties["Write"] = properties["LastModifiedTime"];
                            if (item.File != null)
                            {
                                properties["Filename"] = item.Name;
                                properties["FileExtension"] = properties["FileType"] = System.IO.Path.GetExtension(item.Name ?? "").TrimStart('.').ToLowerInvariant();
                                properties["Size"] = (long)(item.File.Content?.Length ?? 0);
                                properties["IsDocument"] = true;
                                properties["UIVersionString"] = item.File.MajorVersion + "." + item.File.MinorVersion;
                                itemDocument.DuplicateKey = Convert.ToBase64String(SHA1.Create().ComputeHash(item.File.Content ?? new byte[0]));
                            }
                            state.AddManagedProperties(entry, properties);
                            yield return itemDocument;
                        }
                    }
                }
            }
        }

        private static void Builtins(IDictionary<string, object> properties, SharePointState state, SiteData site, WebData web, object title, string path, string contentClass)
        {
            properties["Title"] = title;
            properties["Path"] = path;
            properties["SPWebUrl"] = state.WebUrl(web);
            properties["SPSiteUrl"] = site.Url.TrimEnd('/');
            properties["SiteId"] = site.Id.ToString();
            properties["WebId"] = web.Id.ToString();
            properties["contentclass"] = contentClass;
        }

        private static string ContentClass(int templateType)
        {
            switch (templateType)
            {
                case 100: return "STS_ListItem_GenericList";
                case 101: return "STS_ListItem_DocumentLibrary";
                case 119: return "STS_ListItem_WebPageLibrary";
                default: return "STS_ListItem_" + templateType;
            }
        }

        /// <summary>A field value as search gives it: plain values as they are (yes/no as 1/0), a user or lookup as "email | name", arrays item by item.</summary>
        private static object Value(JToken token)
        {
            switch (token)
            {
                case JArray array:
                    return array.Select(Value).ToList();
                case JObject lookup:
                    string email = (string)lookup["email"];
                    return string.IsNullOrEmpty(email) ? (string)lookup["lookupValue"] : email + " | " + (string)lookup["lookupValue"];
                case JValue value:
                    return value.Value is bool yes ? (object)(yes ? 1 : 0) : value.Value;
                default:
                    return null;
            }
        }
    }
}
