using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The generated CSS and its configurations: the /Config/CssGenerator elements of the Meldevia configuration, each for the
    /// pages whose address matches its configFilter (a regular expression), with a SelectedTheme and Styles:
    /// &lt;CssGenerator configFilter="/sites/hr/"&gt;&lt;SelectedTheme&gt;main&lt;/SelectedTheme&gt;&lt;Styles&gt;&lt;PrimaryColor&gt;#0078d4&lt;/PrimaryColor&gt;&lt;/Styles&gt;&lt;/CssGenerator&gt;
    /// A theme (/Config/MeldeviaThemes/Theme) holds values in the same form.
    /// </summary>
    public class CssGeneratorManager
    {
        private readonly IConfigurationManager _configurationManager;

        public CssGeneratorManager(IConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        /// <summary>
        /// Each style value as a CSS custom property of :root; the selected theme's values take the place of the styles' own.
        /// </summary>
        public string GenerateCss(XElement styles, XElement selectedTheme)
        {
            // Duplicate element names in Styles make ToDictionary throw ArgumentException.
            var values = styles.Elements().ToDictionary(x => x.Name.LocalName, x => x.Value);
            // A null theme leaves the styles as they are. Theme values with no matching style are
            // added.
            foreach (var value in selectedTheme?.Elements() ?? Enumerable.Empty<XElement>())
            {
                values[value.Name.LocalName] = value.Value;
            }
            var css = new StringBuilder(":root {\n");
            foreach (var value in values)
            {
                // PrimaryColor "#0078d4" becomes "    --PrimaryColor: #0078d4;".
                css.Append($"    --{value.Key}: {value.Value};\n");
            }
            return css.Append("}\n").ToString();
        }

        /// <summary>
        /// Adds a configuration for the filter, a copy of the first one (or empty), unless the filter has one; saves the configuration.
        /// </summary>
        public void AddOrUpdateConfiguration(XDocument configuration, string configFilter)
        {
            // Filters are compared as exact strings here, so "/sites/hr" and "/sites/hr/" are
            // separate configurations.
            if (Find(configuration, configFilter) == null)
            {
                var first = configuration.Root.Elements("CssGenerator").FirstOrDefault();
                // The XElement constructor copies deeply, so the new configuration starts with the
                // first one's theme and styles and shares no nodes with it.
                var added = first != null ? new XElement(first) : new XElement("CssGenerator", new XElement("SelectedTheme", "main"), new XElement("Styles"));
                added.SetAttributeValue("configFilter", configFilter);
                configuration.Root.Add(added);
            }
            // Saved every time, even when the filter already had a configuration.
            _configurationManager.SaveMeldeviaConfiguration(configuration);
        }

        public void RemoveConfiguration(XDocument configuration, string configFilter)
        {
            // An unknown filter removes nothing, and the configuration is still saved.
            Find(configuration, configFilter)?.Remove();
            _configurationManager.SaveMeldeviaConfiguration(configuration);
        }

        public void ChangeConfigurationFilter(XDocument configuration, string oldConfigFilter, string newConfigFilter)
        {
            // Only the first match is renamed. If newConfigFilter already exists, Find returns
            // whichever comes first in the document.
            Find(configuration, oldConfigFilter)?.SetAttributeValue("configFilter", newConfigFilter);
            _configurationManager.SaveMeldeviaConfiguration(configuration);
        }

        private static XElement Find(XDocument configuration, string configFilter)
        {
            // A missing attribute reads as null, so a null filter finds the first element without
            // one.
            return configuration.Root.Elements("CssGenerator").FirstOrDefault(x => (string)x.Attribute("configFilter") == configFilter);
        }
    }
}
