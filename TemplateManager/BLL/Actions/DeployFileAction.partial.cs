/*
 * Uploads a file, replaces its web parts, sets its list item metadata and publishes it. Execute
 * uploads to the current web with a callback that, when identical content already exists, deletes
 * the old file and its web parts. When a file comes back it can clear all web parts, then imports
 * each configured part with zone, order, a description property and any preview image property. It
 * then writes the metadata fields, publishes the file, and approves it when the parent list has
 * minor versions enabled. Scope only selects which web supplies translated values.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using System.Xml.Linq;
using TemplateManager.BLL.JsonConverters;
using Newtonsoft.Json;

namespace TemplateManager.BLL.Actions
{
    public partial class DeployFileAction
    {
        #region Methods
        protected override object Execute(ActionUtils actionUtils)
        {
            // The source path is used as is unless the environment asks for variable replacement
            // in local file paths; the unmodified Src is still passed as the second upload
            // argument.
            string fileUrl = actionUtils.Env.ReplaceInLocalFiles ? actionUtils.ReplaceVariables(this.Src) : this.Src;

            Web scopedWeb = this.Scope.Equals(ActionScope.Web) ? actionUtils.Web : actionUtils.Context.Site.RootWeb;
            File uploadedFile = actionUtils.Web.UploadFile(fileUrl, this.Src, (e) =>
            {
                // Only this upload state triggers cleanup. The old web parts and then the file are
                // deleted in one query, and the callback returns true; every other state returns
                // false.
                if (e.Equals(UploadState.Failure_ExistWithSameContent))
                {
                    // Overwrite webpart, even though original file is not changed
                    Microsoft.SharePoint.Client.File fileToDelete = actionUtils.Web.GetFileByServerRelativeUrl(fileUrl);
                    var wps = fileToDelete.GetWebParts();
                    actionUtils.Context.Load(wps);
                    actionUtils.Context.ExecuteQueryRetry();
                    wps.ToList<WebPartDefinition>().ForEach(w => w.DeleteWebPart()); //delete previous webpart

                    fileToDelete.DeleteObject();
                    actionUtils.Context.Web.Update();
                    actionUtils.Context.ExecuteQueryRetry();


                    return true;

                }
                else
                {
                    return false;
                }
            });

            if (uploadedFile != null)
            {
                if (this.ClearExistingWebparts)
                {
                    // Import des WebParts NACH CheckIn der Seite
                    LimitedWebPartManager limitedWPManager = uploadedFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
                    // The definitions are loaded, each with its WebPart, so the loop below can
                    // enumerate them.
                    actionUtils.Context.Load(limitedWPManager.WebParts, w => w.Include(i => i.WebPart));
                    try
                    {
                        actionUtils.Context.ExecuteQueryRetry();
                    }
                    catch (Exception e)
                    {
                        // For some pages, after executing the above query, the webparts will be correctly identified
                        // However, after executing the subsequent query, the Context will be past to the server in an
                        // invalid state, the service will throw a 500 internal error, however at this point the query
                        // has already been completed, thus we can ignore the error.
                    }

                    foreach (WebPartDefinition w in limitedWPManager.WebParts)
                    {
                        // Each deletion is queued here and sent by the single query after the
                        // loop.
                        w.DeleteWebPart();
                    }

                    actionUtils.Context.ExecuteQueryRetry();
                }

                // A null Webparts array is treated as empty, so a file can be deployed without
                // importing any parts.
                foreach (var webpartObject in this.Webparts ?? new WebpartObject[0])
                {
                    XElement webpartXml = webpartObject.Webpart.WebpartXml;

                    // The stored XML is imported unchanged; no variable replacement is applied to
                    // it here.
                    var newWPD = uploadedFile.ImportWebPart(webpartXml.ToString());
                    var webpart = newWPD.WebPart;

                    // Zone and index are set only when given; otherwise whatever the import
                    // produced is left unchanged.
                    if (!string.IsNullOrEmpty(webpartObject.Webpart.ZoneId))
                    {
                        newWPD.ZoneId = webpartObject.Webpart.ZoneId;
                    }

                    if (!string.IsNullOrEmpty(webpartObject.Webpart.PartOrder))
                    {
                        // int.Parse turns "2" into index 2 but throws FormatException on a value
                        // such as "first".
                        newWPD.ZoneIndex = int.Parse(webpartObject.Webpart.PartOrder);
                    }

                    // Description Hack

                    var property = newWPD.CreateExportableWebPartProperty(webpart.Description, "Description");
                    // The export mode is set to All together with the extra description property
                    // before the changes are saved.
                    webpart.ExportMode = WebPartExportMode.All;
                    property.Name = "Description";
                    property.Type = "System.String, mscorlib";
                    property.DisplayName = "_WPDescription";
                    property.Value = webpart.Description;
                    try
                    {
                        newWPD.SaveWebPartChanges();
                    }

                    catch (Exception e)
                    {
                        // Not sure why it throws a 500 error. However it looks like this function will ignore the subsequent error as well
                        // The property.Name is ultimately set to the description though
                    }

                    // The import and property changes are sent here; the definition is then loaded
                    // in a second query, and the token is refreshed before custom properties are
                    // applied.
                    actionUtils.Context.ExecuteQueryRetry();

                    actionUtils.Context.Load(newWPD);
                    actionUtils.Context.ExecuteQueryRetry();

                    actionUtils.RefreshToken();

                    #region Custom Webpart properties

                    if (webpartObject.Properties != null)
                    {
                        // Only properties named PublishingPreviewImage, in any casing, are
                        // applied; other names in the list are ignored.
                        foreach (DeployFileAction.PropertyValue wpProp in webpartObject.Properties.Where(p => p.Name.Equals("PublishingPreviewImage", StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // Process filename as escaped URI data string, same as in ClientPeoplePicker control ==> EscapeUriString()
                            cWebParts.CustomWebPartProperty cwpProp = new cWebParts.CustomWebPartProperty(newWPD, newWPD.WebPart, wpProp.Name, actionUtils.ReplaceVariables(wpProp.Value), cWebParts.WebPartPropertyScope.Shared, System.Uri.EscapeUriString);
                            // Variables are replaced before escaping, so a value "My Image.png" is
                            // committed as "My%20Image.png".
                            cwpProp.Commit();
                        }
                    }
                    #endregion
                }

                // Metadaten setzen
                var targetProps = (this.Properties ?? new PropertyValue[0]).Select(prop => new { prop = prop, name = prop.Name })
                    .Where(a => !a.name.Equals("ContentTypeId", StringComparison.CurrentCultureIgnoreCase)).Select(w => new { fullvalue = w, translatedValue = w.prop.Translation != null ? actionUtils.SetValueForCultureStrategy.GetTranslationValue(scopedWeb, w.prop.Translation) : w.prop.Value })
                            .Select(x => new { fullvalue = x, value = actionUtils.ReplaceVariables(x.translatedValue) })
                            .Select(a => new { name = a.fullvalue.fullvalue.name, value = a.value }).ToList();

                // targetProps drops any ContentTypeId entry, in any casing. For each other entry
                // it takes the translated value for scopedWeb when Translation is set, or Value
                // otherwise, and then replaces variables; a null Properties array yields no
                // fields. For example, entries ContentTypeId and Title result in only Title being
                // written.
                targetProps.ForEach(p =>
                {
                    uploadedFile.ListItemAllFields[ p.name ] = p.value;
                });

                // The token is refreshed, then all field values are saved in one query before
                // publishing.
                actionUtils.RefreshToken();
                uploadedFile.ListItemAllFields.Update();
                actionUtils.Context.ExecuteQueryRetry();

                // Publish and the conditional Approve are queued with empty comments and sent
                // together by the final query.
                uploadedFile.Publish("");
                // Approve is queued only when the parent list is present and has minor versions
                // enabled.
                if (uploadedFile.ListItemAllFields.ParentList != null && uploadedFile.ListItemAllFields.ParentList.EnableMinorVersions)
                {
                    uploadedFile.Approve("");
                }

                actionUtils.Context.ExecuteQueryRetry();
            }

            return null;
        }
        #endregion
    }
}
