using System;
using System.Xml.Serialization;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// A text in several languages: &lt;Translation target="name"&gt;&lt;Value lcid="1033"&gt;News&lt;/Value&gt;&lt;Value lcid="1030"&gt;Nyheder&lt;/Value&gt;&lt;/Translation&gt;.
    /// Target names the property it is for (a content type's or field's Name, Title, Description).
    /// </summary>
    [Serializable]
    public class Translation
    {
        [XmlAttribute("target")]
        public string Target { get; set; }

        [XmlElement("Value")]
        public TranslationValue[] Values { get; set; }

        [Serializable]
        public class TranslationValue
        {
            /// <summary>
            /// A missing lcid gives 0; a non-numeric one makes deserialization fail.
            /// </summary>
            [XmlAttribute("lcid")]
            public int Lcid { get; set; }

            [XmlText]
            public string Text { get; set; }
        }
    }
}
