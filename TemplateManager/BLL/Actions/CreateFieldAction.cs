/*
 * Adds a field, described by a raw XML schema element, to the current web or to the site
 * collection's root web, and returns the field. Execute first checks the scope and the ID and Name
 * attributes. If a field whose Id equals the ID attribute already exists, it returns that field
 * unchanged. Otherwise it substitutes variables in the XML text, adds and loads the field in one
 * round trip, and writes any Translations to it through the culture strategy, so translations are
 * applied only when the field is created here.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Strategi;
using Newtonsoft;
using TemplateManager.BLL.JsonConverters;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class CreateFieldAction : SiteProvisioningAction
    {
         /// <summary>
        /// An XML representation of the field schema
        /// </summary>
        [NonSerialized]
        private XElement fieldXML;
        /// <summary>
        /// XmlAnyElement lets the XML serializer bind the schema element as it is, and JSON uses
        /// XElementConverter; the backing field is excluded from binary serialization.
        /// </summary>
        [XmlAnyElement]
        [Newtonsoft.Json.JsonConverter(typeof(XElementConverter))]
        public XElement FieldXML
        {
            get { return fieldXML; }
            set { fieldXML = value; }
        }

        /// <summary>
        /// Field Display Name translation
        /// </summary>
        [XmlArray]
        public Translation[] Translations { get; set; }

        /// <summary>
        /// The scope at which to provision the field: site or web
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            //Check the scope
            if (Scope != ActionScope.Web && Scope != ActionScope.Site)
            {
                throw new ArgumentException();
            }

            //Get web instance according scope
            var scopedWeb = Scope == ActionScope.Web ? actionUtils.Web : actionUtils.Context.Site.RootWeb;

            //Check fieldXML required attributes
            if (this.FieldXML.HasAttributes == false)
                throw new ArgumentException();

            // Both attributes must be present and non-blank; a missing attribute yields null
            // through ?. and fails the check.
            if (string.IsNullOrWhiteSpace(this.FieldXML.Attribute("ID")?.Value))
                throw new ArgumentException("Required attribute 'ID' cannot be null or empty.");

            if (string.IsNullOrWhiteSpace(this.FieldXML.Attribute("Name")?.Value))
                throw new ArgumentException("Required attribute 'Name' cannot be null or empty.");

            //Return the field if it is there already
            scopedWeb.EnsureProperties(w => w.Fields);
            // The ID is read as written, before variable replacement, and Guid.Parse throws
            // FormatException if it is not a GUID.
            var existingField = scopedWeb.Fields.FirstOrDefault(f => f.Id == Guid.Parse(this.FieldXML.Attribute("ID").Value));
            if (existingField != null)
            {
                return existingField;
            }

            //Replace variables in fieldXML
            string fieldXmlString = actionUtils.ReplaceVariables(this.FieldXML.ToString());

            // The false argument keeps the field out of the default view.
            var newField = scopedWeb.Fields.AddFieldAsXml(fieldXmlString, false, AddFieldOptions.DefaultValue);
            actionUtils.Context.Web.Update();
            actionUtils.Context.Load(newField);
            actionUtils.Context.ExecuteQueryRetry();

            if (this.Translations != null)
            {
                // A Target of "name" in any letter case maps to the Title property, e.g. "Name"
                // becomes Title; any other Target, such as "Description", is passed through
                // unchanged.
                var translations = this.Translations.Select(translation => new { translation = translation, property = translation.Target.Equals("name", StringComparison.CurrentCultureIgnoreCase) ? "Title" : translation.Target }).ToList();
                translations.ForEach(a => actionUtils.SetValueForCultureStrategy.SetValues(scopedWeb, a.translation, newField, a.property));
            }

            return newField;
        }
    }
}
