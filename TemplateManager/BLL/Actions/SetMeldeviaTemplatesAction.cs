/*
 * Writes the current web's __MeldeviaTemplates property, taking the value from its text or from a
 * list of template names.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using System;
    using System.Linq;

    [Serializable]
    public class SetMeldeviaTemplatesAction : SiteProvisioningAction
    {
        [System.Xml.Serialization.XmlText()]
        public string Text { get; set; }

        [System.Xml.Serialization.XmlElement("MeldeviaTemplate")]
        public MeldeviaTemplate[] MeldeviaTemplates { get; set; }

        [Serializable]
        public class MeldeviaTemplate
        {
            [System.Xml.Serialization.XmlText()]
            public string Name { get; set; }
        }

        protected override object Execute(ActionUtils actionUtils)
        {
            actionUtils.Web.EnsureProperties(w => w.AllProperties);

            // Non-blank Text wins; otherwise the names are joined with "#;", so A, B and C become
            // "A#;B#;C". With no names, Aggregate on the empty sequence throws.
            string value = !string.IsNullOrWhiteSpace(this.Text) ? this.Text : MeldeviaTemplates.Select(t => t.Name).Aggregate((a, b) => a + "#;" + b);

            // Adding only when the key is absent keeps Add from meeting a duplicate key; the
            // assignment below then sets the value in both cases.
            if (!actionUtils.Web.AllProperties.FieldValues.ContainsKey("__MeldeviaTemplates"))
            {
                actionUtils.Web.AllProperties.FieldValues.Add("__MeldeviaTemplates", value);
            }

            actionUtils.Web.AllProperties["__MeldeviaTemplates"] = value;
            actionUtils.Web.Update();
            actionUtils.Context.ExecuteQueryRetry();

            return null;
        }
    }
}
