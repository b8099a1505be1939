/*
 * Checks in one file of the scoped web with the configured comment and check-in type. With
 * OnErrorContinue set, a failed check-in is ignored and the file is still returned; otherwise the
 * error propagates.
 */
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class CheckInFileAction : SiteProvisioningAction
    {
        [XmlAttribute("src")] public string Src { get; set; }
        [XmlAttribute("comment")] public string Comment { get; set; }
        /// <summary>
        /// The attribute is parsed by CheckinType member name.
        /// </summary>
        [XmlAttribute("checkInType")] public CheckinType CheckInTypeValue { get; set; }
        [XmlAttribute("onErrorContinue")] public bool OnErrorContinue { get; set; }


        protected override object Execute(ActionUtils actionUtils)
        {
            var scopedWeb = GetScopedWeb(actionUtils);
            var file = GetFile(actionUtils, scopedWeb, Src);
            try
            {
                file.CheckIn(Comment, CheckInTypeValue);
                actionUtils.Context.ExecuteQueryRetry();
            }
            catch
            {
                if (OnErrorContinue)
                    return file;
                else
                    throw;
            }

            return file;

        }
    }
}
