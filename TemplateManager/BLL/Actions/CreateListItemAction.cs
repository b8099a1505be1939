/*
 * Adds one item to a list found by its list template type, either in the current web or in the
 * site collection, and fills in its field values. The item is created empty in a first round trip.
 * When FieldValues is given, each value is resolved and assigned, then saved in a second round
 * trip. Execute always returns null, not the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class CreateListItemAction : SiteProvisioningAction
    {
        /// <summary>
        /// The scope at which to provision list item: site or web
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

         /// <summary>
        /// List items catalog e.g. ListTemplateType.HomePageCatalog
        /// </summary>
        [XmlAttribute("catalog")]
        public int Catalog { get; set; }

        /// <summary>
        /// Pair value of the fields for new list item
        /// </summary>
        [XmlArray("FieldValues")]
        [XmlArrayItem("FieldValue")]
        public FieldValue[] FieldValues { get; set; }

        /// <summary>
        /// One field assignment: Name is the key used with the item indexer, and Translation, when
        /// present, takes the place of Value.
        /// </summary>
        [Serializable]
        public class FieldValue
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("value")]
            public string Value { get; set; }

            [XmlElement]
            public Translation Translation { get; set; }
        }

        protected override object Execute(ActionUtils actionUtils)
        {
            //Check the scope
            if (Scope != ActionScope.Web && Scope != ActionScope.Site)
            {
                throw new ArgumentException();
            }

            //Get the catalog
            List catalog = null;
            // Catalog must be a positive template type number; zero or below, which includes an
            // absent attribute, throws.
            if (this.Catalog > 0)
            {
                catalog = Scope == ActionScope.Web ? actionUtils.Web.GetCatalog(this.Catalog) : actionUtils.Context.Site.GetCatalog(this.Catalog);
            }
            else
            {
                throw new ArgumentException("The attribute 'catalog' (the list template type of the list) is required.");
            }

            var itemCreateInfo = new ListItemCreationInformation();
            var itemadd = catalog.AddItem(itemCreateInfo);
            actionUtils.Context.ExecuteQueryRetry();

            if(this.FieldValues != null && this.FieldValues.Any())
            {
                // A value comes from its Translation, resolved against the scoped web, when one is
                // present, and otherwise from Value. Variables are replaced only after that
                // choice, so they also apply to translated text.
                this.FieldValues.
                    Select(prop => new { prop }).
                    Select(a => new
                    {
                        a.prop,
                        translatedValue = a.prop.Translation != null ? actionUtils.SetValueForCultureStrategy.GetTranslationValue(this.Scope == ActionScope.Web ? actionUtils.Web : actionUtils.Context.Site.RootWeb, a.prop.Translation) : a.prop.Value
                    }).
                    Select(a => new
                    {
                        a.prop,
                        a.translatedValue,
                        value = actionUtils.ReplaceVariables(a.translatedValue)
                    }).
                    Select(a => new { name = a.prop.Name, value = a.value }).
                    ToList().
                    ForEach(p =>
                    {
                        // Fields are set by name in list order, so if a name repeats, the last
                        // value is the one saved.
                        itemadd[p.name] = p.value;
                    });

                itemadd.Update();
                actionUtils.Context.ExecuteQueryRetry();
            }



            return null;
        }
    }
}
