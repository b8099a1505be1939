/*
 * A template is read from XML into an ActionSet whose Actions list holds instances of the concrete
 * SiteProvisioningAction subclasses. Deploy points the shared ActionUtils at the target context,
 * web and template folder, runs each action in list order, and then puts back the values
 * ActionUtils held before. The restore makes nested or repeated Deploy calls on one ActionUtils
 * safe to chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using TemplateManager.BLL.Actions;

namespace TemplateManager.BLL
{
    /// <summary>
    /// A template: the actions applied in order to a web. In XML: &lt;ActionSet name="..."&gt;&lt;Actions&gt;&lt;Action xsi:type="ActivateFeatureAction" .../&gt;...
    /// </summary>
    [Serializable]
    public class ActionSet
    {
        /// <summary>
        /// Built once on first use; every non-abstract SiteProvisioningAction subclass in that
        /// assembly is passed as a known type, so each xsi:type in the XML maps to its class.
        /// </summary>
        private static readonly Lazy<XmlSerializer> Serializer = new Lazy<XmlSerializer>(() => new XmlSerializer(typeof(ActionSet),
            typeof(SiteProvisioningAction).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(SiteProvisioningAction).IsAssignableFrom(t)).ToArray()));

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlArray("Actions")]
        [XmlArrayItem("Action")]
        public List<SiteProvisioningAction> Actions { get; set; }

        /// <summary>
        /// Throws when the file cannot be opened; XmlSerializer throws InvalidOperationException on
        /// XML it cannot read.
        /// </summary>
        public static ActionSet Load(string path)
        {
            using (var reader = System.IO.File.OpenRead(path))
            {
                return (ActionSet)Serializer.Value.Deserialize(reader);
            }
        }

        /// <summary>
        /// Runs the actions on the web; the template's files are under templateRoot.
        /// </summary>
        public void Deploy(ClientContext context, Web web, string templateRoot, ActionUtils actionUtils)
        {
            // Saves the current values so the finally block can restore them, even when an action
            // throws.
            var parent = new { actionUtils.Context, actionUtils.Web, actionUtils.TemplateRoot };
            actionUtils.Context = context;
            actionUtils.Web = web;
            actionUtils.TemplateRoot = templateRoot;
            try
            {
                // A template without an Actions element runs nothing.
                foreach (var action in Actions ?? Enumerable.Empty<SiteProvisioningAction>())
                {
                    action.Run(actionUtils);
                }
            }
            finally
            {
                actionUtils.Context = parent.Context;
                actionUtils.Web = parent.Web;
                actionUtils.TemplateRoot = parent.TemplateRoot;
            }
        }
    }
}
