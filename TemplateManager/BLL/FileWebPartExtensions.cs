/*
 * Web part helpers for pages: listing a page's web parts and importing one. ImportWebPart returns
 * an ImportedWebPartDefinition that records where the part landed. The caller may then change
 * zone, index, export mode and exported properties. SaveWebPartChanges copies the properties
 * across, moves the part only when its position changed, and saves.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;

namespace TemplateManager.BLL
{
    public static class FileWebPartExtensions
    {
        /// <summary>The web parts on the page (shared scope).</summary>
        public static WebPartDefinitionCollection GetWebParts(this File file)
        {
            // The collection is not loaded; callers Load it and run the query before reading it.
            return file.GetLimitedWebPartManager(PersonalizationScope.Shared).WebParts;
        }

        /// <summary>Imports the web part XML and adds it to the page (zone "Main", first); zone and index can be changed before SaveWebPartChanges.</summary>
        public static ImportedWebPartDefinition ImportWebPart(this File file, string webPartXml)
        {
            var manager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
            // Adds the imported part to zone "Main" at index 0.
            var definition = manager.AddWebPart(manager.ImportWebPart(webPartXml).WebPart, "Main", 0);
            // Loads the zone and index so the new definition can record where the part was placed;
            // the query also sends the import and add.
            file.Context.Load(definition, d => d.ZoneId, d => d.WebPart.ZoneIndex);
            file.Context.ExecuteQueryRetry();
            return new ImportedWebPartDefinition(definition);
        }
    }

    /// <summary>A web part added by ImportWebPart: its zone and index and exported properties are saved by SaveWebPartChanges.</summary>
    public class ImportedWebPartDefinition : WebPartDefinition
    {
        private readonly string _zoneId;
        private readonly int _zoneIndex;

        public ImportedWebPartDefinition(WebPartDefinition definition) : base(definition)
        {
            // The readonly copies keep the starting position, so SaveWebPartChanges can tell
            // whether the settable ZoneId or ZoneIndex changed.
            ZoneId = _zoneId = definition.ZoneId;
            ZoneIndex = _zoneIndex = definition.WebPart.ZoneIndex;
            // The wrapper collects exported properties; base.WebPart still reaches the underlying
            // part.
            WebPart = new ImportedWebPart(base.WebPart);
        }

        /// <summary>
        /// Hides the base ZoneId so callers can set a target zone before saving.
        /// </summary>
        public new string ZoneId { get; set; }

        public int ZoneIndex { get; set; }

        public new ImportedWebPart WebPart { get; }

        /// <summary>A property of the web part that is exported with it (set its members, then SaveWebPartChanges).</summary>
        public ExportableWebPartProperty CreateExportableWebPartProperty(string value, string name)
        {
            // The property is kept by reference, so changes made to it before SaveWebPartChanges
            // are still saved.
            var property = new ExportableWebPartProperty { Name = name, Value = value };
            WebPart.Exported.Add(property);
            return property;
        }

        public new void SaveWebPartChanges()
        {
            // Each exported property's Value is written under its Name into the part's properties.
            foreach (var property in WebPart.Exported)
            {
                base.WebPart.Properties[property.Name] = property.Value;
            }
            // Moves only on change: ZoneIndex set from 0 to 2 in "Main" calls
            // MoveWebPartTo("Main", 2).
            if (ZoneId != _zoneId || ZoneIndex != _zoneIndex)
            {
                MoveWebPartTo(ZoneId, ZoneIndex);
            }
            // Queues the save; it goes to the server with the caller's next query execution.
            base.SaveWebPartChanges();
        }
    }

    public class ImportedWebPart
    {
        private readonly WebPart _webPart;

        public ImportedWebPart(WebPart webPart)
        {
            _webPart = webPart;
        }

        /// <summary>
        /// Filled by CreateExportableWebPartProperty and read by SaveWebPartChanges.
        /// </summary>
        internal System.Collections.Generic.List<ExportableWebPartProperty> Exported { get; } = new System.Collections.Generic.List<ExportableWebPartProperty>();

        public string Description
        {
            // EnsureProperty loads Properties if needed, which may cost a round trip; null when
            // the part has no string Description.
            get { return _webPart.EnsureProperty(w => w.Properties)["Description"] as string; }
        }

        public WebPartExportMode ExportMode
        {
            get { return _webPart.ExportMode; }
            set { _webPart.ExportMode = value; }
        }
    }

    public class ExportableWebPartProperty
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string DisplayName { get; set; }
        public string Value { get; set; }
    }
}
