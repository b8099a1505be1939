/*
 * Applies a color palette to the current web, with ActionUtils replacing variables in the palette
 * URL and null passed for the font scheme and background image, then saves and sends the change;
 * any scope other than Web throws.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Xml.Serialization;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class ApplyThemeAction : SiteProvisioningAction
    {
        [XmlAttribute("colorPaletteUrl")]
        public string ColorPaletteUrl { get; set; }


        protected override object Execute(ActionUtils actionUtils)
        {

            if (Scope != ActionScope.Web)
            {
                throw new ArgumentException();
            }

            actionUtils.Web.ApplyTheme(actionUtils.ReplaceVariables(ColorPaletteUrl), null, null, true);
            actionUtils.Web.Update();
            actionUtils.Context.ExecuteQueryRetry();
            return null;
        }
    }
}
