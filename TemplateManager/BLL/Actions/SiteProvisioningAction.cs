using System;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// One step of a template (ActionSet), read from its XML as &lt;Action xsi:type="ClassName" ...&gt;.
    /// </summary>
    [Serializable]
    public abstract class SiteProvisioningAction
    {
        /// <summary>
        /// The attribute scope of an action that does not declare its own Scope (those that do hide this one).
        /// </summary>
        [XmlIgnore]
        public ActionScope Scope { get; set; }

        /// <summary>The attributes no member of the action takes (the scope of an action without its own Scope).</summary>
        [XmlAnyAttribute]
        public System.Xml.XmlAttribute[] OtherAttributes
        {
            // The getter gives null, so serializing writes no extra attributes; only the setter
            // acts during deserialization.
            get { return null; }
            set
            {
                var scope = value?.FirstOrDefault(a => a.LocalName == "scope");
                if (scope != null)
                {
                    // The case of the name is ignored. An unknown name throws, which makes
                    // deserializing the template fail.
                    Scope = (ActionScope)Enum.Parse(typeof(ActionScope), scope.Value, true);
                }
            }
        }

        /// <summary>
        /// Does the action's work on actionUtils.Web; returns what it made or changed, or null.
        /// </summary>
        public object Run(ActionUtils actionUtils)
        {
            return Execute(actionUtils);
        }

        /// <summary>
        /// Actions that don't override this do nothing and return null.
        /// </summary>
        protected virtual object Execute(ActionUtils actionUtils)
        {
            return null;
        }

        /// <summary>The web of the action's scope: the site collection's root web for Site, else the template's web.</summary>
        protected Web GetScopedWeb(ActionUtils actionUtils)
        {
            // A subclass's own Scope is read through reflection because the base property only
            // holds the "scope" attribute of actions without one.
            var own = GetType().GetProperties().FirstOrDefault(p => p.Name == nameof(Scope) && p.DeclaringType != typeof(SiteProvisioningAction));
            var scope = own != null ? (ActionScope)own.GetValue(this) : Scope;
            return scope == ActionScope.Site ? actionUtils.Context.Site.RootWeb : actionUtils.Web;
        }

        /// <summary>The file at the url relative to the web (variables replaced); loaded with Exists.</summary>
        protected File GetFile(ActionUtils actionUtils, Web web, string relativeUrl)
        {
            // Slashes are trimmed on both sides so exactly one joins the parts: "/sites/a/" and
            // "/Pages/x.aspx" give "/sites/a/Pages/x.aspx".
            var url = web.EnsureProperty(w => w.ServerRelativeUrl).TrimEnd('/') + "/" + actionUtils.ReplaceVariables(relativeUrl).TrimStart('/');
            var file = web.GetFileByServerRelativeUrl(url);
            // Only Exists is loaded; a missing file is no error here, so callers must check it.
            actionUtils.Context.Load(file, f => f.Exists);
            actionUtils.Context.ExecuteQueryRetry();
            return file;
        }

        /// <summary>The web part on the page whose title is webpartTitle (variables replaced), or null.</summary>
        protected static WebPartDefinition FindWebpartDefinition(ActionUtils actionUtils, File file, string webpartTitle)
        {
            var manager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
            actionUtils.Context.Load(manager.WebParts, w => w.Include(i => i.WebPart.Title));
            actionUtils.Context.ExecuteQueryRetry();
            var title = actionUtils.ReplaceVariables(webpartTitle);
            // When titles repeat, the first match wins; case is ignored under the current culture.
            return manager.WebParts.FirstOrDefault(w => string.Equals(w.WebPart.Title, title, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>The value (variables replaced) as a bool: "true" or "1"; anything else is false.</summary>
        protected bool GetTranslatedBool(ActionUtils actionUtils, string value)
        {
            // A null value gives false; surrounding spaces are ignored.
            var text = actionUtils.ReplaceVariables(value)?.Trim();
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
