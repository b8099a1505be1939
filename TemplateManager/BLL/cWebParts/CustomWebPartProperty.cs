/*
 * Holds one web part property change for a page: the value is encoded when the object is made, and
 * Commit writes it to the web part's properties, saves the part and sends the request.
 */
using System;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;

namespace TemplateManager.BLL.cWebParts
{
    public enum WebPartPropertyScope
    {
        Shared,
        Personal
    }

    /// <summary>A custom property of a web part on a page, its value encoded, saved by Commit.</summary>
    public class CustomWebPartProperty
    {
        private readonly WebPartDefinition _definition;
        private readonly string _name;
        private readonly string _value;

        public CustomWebPartProperty(WebPartDefinition definition, object webPart, string name, string value, WebPartPropertyScope scope, Func<string, string> encoder)
        {
            _definition = definition;
            _name = name;
            // The encoder runs once here, so Commit writes the already encoded text; a null
            // encoder throws.
            _value = encoder(value);
        }

        /// <summary>
        /// Each Commit makes its own round trip to the server.
        /// </summary>
        public void Commit()
        {
            _definition.WebPart.Properties[_name] = _value;
            _definition.SaveWebPartChanges();
            _definition.Context.ExecuteQueryRetry();
        }
    }
}
