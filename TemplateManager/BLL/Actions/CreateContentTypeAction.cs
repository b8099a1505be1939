/*
 * Returns a content type that matches the configured ID or name, from the current web or from the
 * site collection root web, and creates one when neither matches. A new content type gets its
 * translations through the culture strategy in ActionUtils and gets site column links built from
 * FieldRefs. All of this is queued and sent in the single ExecuteQueryRetry at the end. An
 * existing match is returned as found, with no translations or field links applied.
 */
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class CreateContentTypeAction : SiteProvisioningAction
    {
        [XmlAttribute("description")]
        public string Description { get; set; }

        [XmlAttribute("group")]
        public string Group { get; set; }

        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        [XmlArray]
        public Translation[] Translations { get; set; }

        public FieldRef[] FieldRefs { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            if (this.Scope != ActionScope.Web && this.Scope != ActionScope.Site)
            {
                throw new System.ArgumentException();
            }

            var scopedWeb = this.Scope == ActionScope.Site ? actionUtils.Context.Site.RootWeb : actionUtils.Web;
            scopedWeb.EnsureProperties(w => w.ContentTypes, w => w.Fields);
            // Try to find the content type by ID first
            ContentType newContentType = scopedWeb.ContentTypes.FirstOrDefault(c => c.StringId.Equals(Id, StringComparison.CurrentCultureIgnoreCase));            
            // Content type was not found by ID so check by name
            if (newContentType == null)
            {
                newContentType = scopedWeb.ContentTypes.FirstOrDefault(c => c.Name.Equals(Name, StringComparison.CurrentCultureIgnoreCase));
            }
            // Content type was found by either ID or Name, return it
            if (newContentType != null)
            {
                return newContentType;
            }

            // Content type not found, create it
            newContentType = scopedWeb.ContentTypes.Add(new ContentTypeCreationInformation
            {
                Description = Description,
                Group = Group,
                Id = Id,
                Name = Name
            });

            // We support localization through the translation element
            if (Translations != null)
            {
                // Select is lazy, so ToList is what makes SetValues run for each translation; its
                // results are discarded.
                Translations.Select(translation => new { translation, property = translation.Target })
                        .Select(a => actionUtils.SetValueForCultureStrategy.SetValues(scopedWeb, a.translation, newContentType, a.property))
                        .ToList(); // force execution
            }
            // Update(true) also updates content types derived from this one; it is only queued
            // here and is sent with the final query.
            newContentType.Update(true);


            // Attach Site Columns to the content type
            if (FieldRefs != null && FieldRefs.Any())
            {
                foreach (var fieldRef in FieldRefs)
                {
                    // A malformed FieldRef Id throws here before anything is sent; the link is
                    // then built from AvailableFields, which includes site columns inherited from
                    // parent webs.
                    var fieldId = Guid.Parse(fieldRef.Id);

                    // Add the site column link to the content type
                    var fieldLink = newContentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = scopedWeb.AvailableFields.GetById(fieldId) });
                    if (!string.IsNullOrEmpty(fieldRef.Required))
                    {
                        // Only a case-insensitive "true" sets true; any other non-empty text, such
                        // as "yes", sets false, and an empty value leaves the link's default.
                        fieldLink.Required = fieldRef.Required.ToLower().Equals("true");
                    }

                    if (!string.IsNullOrEmpty(fieldRef.Hidden))
                    {
                        fieldLink.Hidden = fieldRef.Hidden.ToLower().Equals("true");
                    }
                }
                newContentType.Update(true);
            }

            actionUtils.Context.Load(newContentType);
            actionUtils.Context.ExecuteQueryRetry();
            return newContentType;
        }

        /// <summary>
        /// Hidden and Required stay strings, so a missing attribute (null) leaves the link
        /// unchanged while any text overrides it.
        /// </summary>
        [Serializable]
        public class FieldRef
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlAttribute("hidden")]
            public string Hidden { get; set; }

            [XmlAttribute("required")]
            public string Required { get; set; }
        }
    }
}
