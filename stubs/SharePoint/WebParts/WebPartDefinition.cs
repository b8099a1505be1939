// Stand-in for SharePoint Online CSOM, kept in memory: a web part on a page (its zone and index) and its properties.
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.WebParts
{
    public class WebPartDefinition : ClientObject
    {
        private readonly Func<SharePointState, ItemEntry> _page;
        private WebPart _webPart;

        internal WebPartDefinition(ClientRuntimeContext context, Func<SharePointState, object> resolve, Func<SharePointState, ItemEntry> page)
            : base(context, resolve)
        {
            _page = page;
        }

        /// <summary>The same web part (for a type of the caller's that adds members).</summary>
        protected WebPartDefinition(WebPartDefinition definition) : this(definition.Context, definition.Resolver, definition._page)
        {
            _webPart = definition._webPart;
        }

        public Guid Id
        {
            get { return Get((WebPartData w) => w.Id); }
        }

        public string ZoneId
        {
            get { return Get((WebPartData w) => w.ZoneId); }
        }

        public WebPart WebPart
        {
            get { return _webPart ?? (_webPart = new WebPart(Context, Resolver)); }
        }

        public void DeleteWebPart()
        {
            Context.Enqueue(state =>
            {
                _page(state).Item.File.WebParts.Remove(Require<WebPartData>(state));
                state.Changed = true;
            });
        }

        public void MoveWebPartTo(string zoneID, int zoneIndex)
        {
            Context.Enqueue(state =>
            {
                WebPartData webPart = Require<WebPartData>(state);
                webPart.ZoneId = zoneID;
                webPart.ZoneIndex = zoneIndex;
                state.Changed = true;
            });
        }

        /// <summary>Saves the web part's properties set so far.</summary>
        public void SaveWebPartChanges()
        {
            WebPart webPart = WebPart;
            Context.Enqueue(state =>
            {
                webPart.Properties.Save(state, webPart.Properties.Changes());
                state.Changed = true;
            });
        }
    }
}
