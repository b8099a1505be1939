/*
 * Checks out one file of the scoped web unless it already has a check-out, then returns it.
 */
using System;
using TemplateManager.BLL.Actions.Attributes;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;


namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class CheckOutFileAction : SiteProvisioningAction
    {
        [XmlAttribute("src")]
        public string Src { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            var scopedWeb = GetScopedWeb(actionUtils);
            var file = GetFile(actionUtils, scopedWeb, Src);
            // Only CheckOutType is loaded. Any value other than None leaves the file as it is,
            // whoever holds the check-out.
            actionUtils.Context.Load(file, f => f.CheckOutType);
            actionUtils.Context.ExecuteQueryRetry();
            //Only checkout if its not already checked. 
            if (file.CheckOutType == CheckOutType.None)
            {
                file.CheckOut();
                // Reloading after the check-out refreshes the returned file's properties.
                actionUtils.Context.Load(file);
                actionUtils.Context.ExecuteQueryRetry();
            }
            return file;
        }
    }
}
