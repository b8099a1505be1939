// Stand-in for SharePoint Online CSOM, kept in memory: the web parts of a classic page (a file's "webParts" in the
// state), imported from their XML (v2 or v3 format), added to a zone, moved, changed and deleted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.WebParts
{
    public enum PersonalizationScope
    {
        User,
        Shared
    }

    public class LimitedWebPartManager : ClientObject
    {
        private readonly Func<SharePointState, ItemEntry> _page;
        private WebPartDefinitionCollection _webParts;

        internal LimitedWebPartManager(ClientRuntimeContext context, Func<SharePointState, ItemEntry> page) : base(context, page)
        {
            _page = page;
        }

        public WebPartDefinitionCollection WebParts
        {
            get { return _webParts ?? (_webParts = new WebPartDefinitionCollection(Context, _page)); }
        }

        /// <summary>Reads the web part XML; the web part is on no page until AddWebPart puts it there.</summary>
        public WebPartDefinition ImportWebPart(string webPartXml)
        {
            XElement root = XElement.Parse(webPartXml);
            Dictionary<string, string> properties = root.Descendants().Where(e => e.Name.LocalName == "property" && e.Attribute("name") != null)
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            if (properties.Count == 0)
            {
                properties = root.Elements().Where(e => !e.HasElements).GroupBy(e => e.Name.LocalName).ToDictionary(g => g.Key, g => g.First().Value);
            }
            WebPartData imported = new WebPartData { Properties = properties };
            return new WebPartDefinition(Context, state => imported, state => null);
        }

        /// <summary>Adds a copy of the (imported) web part to the zone of the page; a list view web part gets its own hidden view of the list.</summary>
        public WebPartDefinition AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            Guid id = Guid.NewGuid();
            Context.Enqueue(state =>
            {
                ItemEntry page = Require<ItemEntry>(state);
                WebPartData source = webPart.Require<WebPartData>(state);
                WebPartData added = new WebPartData { Id = id, ZoneId = zoneId, ZoneIndex = zoneIndex, Properties = new Dictionary<string, string>(source.Properties) };
                page.Item.File.WebParts.Add(added);
                string listRef = new[] { "ListUrl", "ListId", "ListName" }.Select(k => added.Properties.TryGetValue(k, out string v) ? v : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));
                ListData list = listRef == null ? null : page.Web.Lists.Find(l => string.Equals(l.Url, listRef.Trim('/'), StringComparison.OrdinalIgnoreCase)
                    || Guid.TryParse(listRef, out Guid listId) && l.Id == listId || string.Equals(l.Title, listRef, StringComparison.OrdinalIgnoreCase));
                if (list != null)
                {
                    ViewData view = list.Views.FirstOrDefault(v => v.DefaultView);
                    list.Views.Add(new ViewData { Id = id, Title = "", ViewFields = view?.ViewFields.ToList() ?? new List<string>() });
                }
                state.Changed = true;
            });
            return new WebPartDefinition(Context, state => _page(state)?.Item.File.WebParts.Find(w => w.Id == id), _page);
        }
    }

    public class WebPartDefinitionCollection : ClientObjectCollection<WebPartDefinition>
    {
        internal WebPartDefinitionCollection(ClientRuntimeContext context, Func<SharePointState, ItemEntry> page)
            : base(context, state => page(state)?.Item.File.WebParts,
                  data => new WebPartDefinition(context, state => page(state)?.Item.File.WebParts.Find(w => w.Id == ((WebPartData)data).Id), page))
        {
        }
    }
}
