// Stand-in for SharePoint Online CSOM, kept in memory: a web part's properties (Title, ZoneIndex, ExportMode, the rest by name).
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.WebParts
{
    public enum WebPartExportMode
    {
        None,
        All,
        NonSensitiveData
    }

    public class WebPart : ClientObject
    {
        private PropertyValues _properties;

        internal WebPart(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public string Title
        {
            get { return Get((WebPartData w) => w.Properties.TryGetValue("Title", out string title) ? title : null); }
        }

        public int ZoneIndex
        {
            get { return Get((WebPartData w) => w.ZoneIndex); }
        }

        /// <summary>Set values are saved by the definition's SaveWebPartChanges.</summary>
        public PropertyValues Properties
        {
            get { return _properties ?? (_properties = new PropertyValues(Context, state => (Resolve(state) as WebPartData)?.Properties)); }
        }

        public WebPartExportMode ExportMode
        {
            get { return (WebPartExportMode)Enum.Parse(typeof(WebPartExportMode), Properties["ExportMode"] as string ?? "None"); }
            set { Properties["ExportMode"] = value.ToString(); }
        }
    }
}
