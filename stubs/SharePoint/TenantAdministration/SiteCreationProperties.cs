// Stand-in for SharePoint Online CSOM (tenant administration), kept in memory: the settings of a new site collection.
namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class SiteCreationProperties
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string Template { get; set; }
        /// <summary>The language of the root web (0: 1033, English).</summary>
        public uint Lcid { get; set; }
        /// <summary>The SharePoint time zone id of the root web (0: 13, Pacific Time).</summary>
        public int TimeZoneId { get; set; }
        public long StorageMaximumLevel { get; set; }
        public double UserCodeMaximumLevel { get; set; }
    }
}
