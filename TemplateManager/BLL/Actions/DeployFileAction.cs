/*
 * Describes, as XML-serializable data, a file to deploy: its source path, whether variables are
 * replaced, whether existing web parts are cleared, its scope, the web parts to import and the
 * list item properties to set. Each web part entry pairs raw web part XML with placement
 * attributes and its own property list. The upload itself is done by Execute in the other part of
 * this partial class.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.WebParts;
    using Newtonsoft.Json;
    using System;
    using System.Xml.Linq;
    using TemplateManager.BLL.JsonConverters;

    [Serializable]
    public partial class DeployFileAction : SiteProvisioningAction
    {
        [System.Xml.Serialization.XmlAttribute("src")]
        public string Src { get; set; }

        [System.Xml.Serialization.XmlAttribute("replaceVariables")]
        public bool ReplaceVariables { get; set; }

        [System.Xml.Serialization.XmlAttribute("clearExistingWebparts")]
        public bool ClearExistingWebparts { get; set; }

        [System.Xml.Serialization.XmlArray("Webparts")]
        [System.Xml.Serialization.XmlArrayItem("WebpartObject")]
        public WebpartObject[] Webparts { get; set; }

        [System.Xml.Serialization.XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        [System.Xml.Serialization.XmlArray("Properties")]
        [System.Xml.Serialization.XmlArrayItem("Property")]
        public PropertyValue[] Properties { get; set; }

        /// <summary>
        /// A name/value pair used for file metadata and for web part properties; for file metadata,
        /// a non-null Translation is used instead of Value.
        /// </summary>
        [Serializable]
        public class PropertyValue
        {
            [System.Xml.Serialization.XmlAttribute("name")]
            public string Name { get; set; }

            [System.Xml.Serialization.XmlAttribute("value")]
            public string Value { get; set; }

            [System.Xml.Serialization.XmlElement]
            public Translation Translation { get; set; }
        }

        [Serializable]
        public class WebpartObject
        {
            [System.Xml.Serialization.XmlElement]
            public Webpart Webpart { get; set; }

            [System.Xml.Serialization.XmlArray("Properties")]
            [System.Xml.Serialization.XmlArrayItem("Property")]
            public PropertyValue[] Properties { get; set; }
        }

        [Serializable]
        public class Webpart
        {
            /// <summary>
            /// Marked NonSerialized so that binary serialization skips the element; XML and JSON
            /// reach it through the WebpartXml property instead.
            /// </summary>
            [NonSerialized]
            private XElement webpartXml;

            /// <summary>
            /// XmlAnyElement captures the whole web part element as raw XML, and the converter
            /// carries the same element through JSON.
            /// </summary>
            [System.Xml.Serialization.XmlAnyElement]
            [JsonConverter(typeof(XElementConverter))]
            public XElement WebpartXml
            {
                get { return webpartXml; }
                set { webpartXml = value; }
            }

            [System.Xml.Serialization.XmlAttribute("ZoneId")]
            public string ZoneId { get; set; }

            /// <summary>
            /// Kept as text and parsed into an integer zone index when the part is imported, so a
            /// non-numeric value throws at that point.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute("PartOrder")]
            public string PartOrder { get; set; }

            [System.Xml.Serialization.XmlAttribute("KeepVariables")]
            public bool KeepVariables { get; set; }

            [System.Xml.Serialization.XmlAttribute("ListViewColumns")]
            public string ListViewColumns { get; set; }
        }
    }
}
