// Stand-in for SharePoint Online (CSOM), kept in memory: the unique id of an item whose state gives none, and the
// managed properties of the list items (pages, documents) that search finds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.SharePoint
{
    public partial class SharePointState
    {
        /// <summary>
        /// The tenant's own managed properties (search schema): a managed property's name and the internal name of the
        /// column whose values it holds, e.g. { "W365ValidTo": "W365_ManualValidTo" }.
        /// </summary>
        public Dictionary<string, string> ManagedProperties { get; set; } = new Dictionary<string, string>();

        /// <summary>An item's UniqueId when its values have none: the same for the same url.</summary>
        internal static Guid UniqueIdOf(ItemEntry entry)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(entry.Url.ToLowerInvariant())));
            }
        }

        /// <summary>
        /// The managed properties of the items of a web's lists: each column by its internal name less "_" (so that
        /// "W365_ManualMustRead" answers to W365ManualMustReadOWSUSER), a user as "email | name | login name" and a group
        /// by its title, a date in UTC as text, the tenant's own managed properties, and Title, Path, SPWebUrl, contentclass, ContentTypeId,
        /// UniqueId, ListId, ListItemID, UIVersionString (a file's version) and Modified.
        /// </summary>
        internal IEnumerable<IDictionary<string, object>> ItemProperties(SiteData site, WebData web)
        {
            foreach (ListData list in web.Lists)
            {
                foreach (ListItemData item in list.Items.Where(i => i.Type != Microsoft.SharePoint.Client.FileSystemObjectType.Folder))
                {
                    ItemEntry entry = Entry(web, list, item);
                    var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, JToken> value in item.Values)
                    {
                        properties[value.Key.Replace("_", "")] = SearchValue(site, value.Value);
                    }
                    foreach (KeyValuePair<string, string> managed in ManagedProperties.Where(m => item.Values.ContainsKey(m.Value)))
                    {
                        properties[managed.Key] = SearchValue(site, item.Values[managed.Value]);
                    }
                    Uri siteUri = new Uri(site.Url);
                    properties["Path"] = siteUri.Scheme + "://" + siteUri.Authority + entry.Url;
                    properties["SPWebUrl"] = WebUrl(web);
                    properties["contentclass"] = list.TemplateType == 850 ? "STS_ListItem_850" : item.File != null ? "STS_ListItem_DocumentLibrary" : "STS_ListItem_" + list.TemplateType;
                    properties["UniqueId"] = item.Values.ContainsKey("UniqueId") ? properties["UniqueId"] : "{" + UniqueIdOf(entry) + "}";
                    properties["ListId"] = list.Id.ToString();
                    properties["ListItemID"] = item.Id.ToString();
                    if (item.File != null)
                    {
                        properties["UIVersionString"] = item.File.MajorVersion + "." + item.File.MinorVersion;
                        properties["Modified"] = item.Values.ContainsKey("Modified") ? properties["Modified"] : SearchDate(item.File.TimeLastModified);
                    }
                    yield return properties;
                }
            }
        }

        /// <summary>A date as search gives it: UTC, ISO 8601.</summary>
        private static string SearchDate(DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static object SearchValue(SiteData site, JToken value)
        {
            if (value is JArray array)
            {
                return array.Select(v => SearchValue(site, v)).ToList();
            }
            if (value is JObject lookup && lookup["lookupId"] != null)
            {
                int id = (int)lookup["lookupId"];
                SiteUserData user = site.Users.Find(u => u.Id == id);
                return user == null ? (string)lookup["lookupValue"] : (string)lookup["email"] + " | " + (string)lookup["lookupValue"] + " | " + user.LoginName;
            }
            return value.Type == JTokenType.Date ? SearchDate(value.Value<DateTime>()) : value.ToString();
        }
    }
}
