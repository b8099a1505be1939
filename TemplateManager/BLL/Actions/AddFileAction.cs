/*
 * Uploads one file into a SharePoint web as a provisioning action. Execute first resolves the
 * bytes: LocalSrc from the template folder or file storage, else Src from the site collection,
 * else a default page for the scope. It then walks or creates the folders named in Dest below the
 * scoped web's root folder and adds the file there. When it overwrites an existing file that has
 * no check-out, it checks that file out first and checks the new version in as a major version in
 * the same final query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using File = System.IO.File;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class AddFileAction : SiteProvisioningAction
    {
        [XmlAttribute("localsrc")]
        public string LocalSrc { get; set; }

        [XmlAttribute("src")]
        public string Src { get; set; }

        [XmlAttribute("dest")]
        public string Dest { get; set; }

        /// <summary>
        /// Defaults to true when the attribute is absent. It sets FileCreationInformation.Overwrite
        /// and also turns on the check-out step for an existing file.
        /// </summary>
        [XmlAttribute("allowOverwrite")]
        public bool AllowOverwrite { get; set; } = true;
        [XmlArray("Properties")]
        [XmlArrayItem("Property")]
        public DeployFileAction.PropertyValue[] Properties { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            // Only Web and Site scopes are accepted, and any other scope fails before content is
            // read or folders are created.
            if (Scope != ActionScope.Web && Scope != ActionScope.Site)
            {
                throw new ArgumentException("Scope");
            }

            var fileContent = GetFileContent(actionUtils);

            // Null or zero-length content is treated as a missing source, so an empty file is
            // never uploaded.
            if (fileContent == null || fileContent.Length <= 0)
            {
                throw new FileNotFoundException("Src not found");
            }

            var scopedWeb = GetScopedWeb(actionUtils);
            var currentFolder = EnsureFoldersOnDestination(actionUtils, scopedWeb);
            var checkedOut = false;

            // The existing file is checked out only when it has no check-out. If it is already
            // checked out, the overwrite runs against that state and no check-in follows.
            if (AllowOverwrite)
            {
                var currentFile = GetFile(actionUtils, scopedWeb, Dest);
                if (currentFile != null && currentFile.Exists)
            {
                    actionUtils.Context.Load(currentFile, f => f.CheckOutType);
                    actionUtils.Context.ExecuteQueryRetry();
                    if (currentFile.CheckOutType == CheckOutType.None)
                    {
                        currentFile.CheckOut();
                        checkedOut = true;
                        actionUtils.Context.Load(currentFile);
                        actionUtils.Context.ExecuteQueryRetry();
                    }
                }
            }
            
            // Example: web URL "/sites/a/" and Dest "Pages/x.aspx" give "/sites/a/Pages/x.aspx".
            // TrimEnd keeps a root web "/" from producing a double slash.
            var url = scopedWeb.ServerRelativeUrl.TrimEnd('/') + "/" + actionUtils.ReplaceVariables(Dest);
            var createInf = new FileCreationInformation { Url = url, Overwrite = AllowOverwrite, Content = fileContent };
            var returnFile = currentFolder.Files.Add(createInf);
            // The check-in is queued behind the Add, and the single ExecuteQueryRetry below sends
            // both, so the new content is what gets checked in.
            if (checkedOut)
            {
                returnFile.CheckIn("", CheckinType.MajorCheckIn);
            }
            actionUtils.Context.ExecuteQueryRetry();
            return returnFile;
        }

        private Folder EnsureFoldersOnDestination(ActionUtils actionUtils, Web scopedWeb)
        {
            //remove last part (file name) of url
            var folders = actionUtils.ReplaceVariables(Dest).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).AsEnumerable().Reverse().Skip(1).Reverse();

            // Example: Dest "Pages/Sub/x.aspx" splits into Pages, Sub and x.aspx, and the file
            // name is dropped, so the walk descends Pages then Sub from the root folder. A Dest
            // with no slash leaves the root folder as the result.
            var currentFolder = scopedWeb.RootFolder;
            foreach (var subFolder in folders)
            {
                // An exception for one segment is swallowed and currentFolder is left unchanged,
                // so the following segments are resolved from the last folder reached.
                try
                {
                    // Folder names match case-insensitively. A missing folder is created under the
                    // current folder's server-relative URL, and its Folders collection is loaded
                    // so the next segment can be looked up in it.
                    var fold = currentFolder.EnsureProperty(f => f.Folders).FirstOrDefault(x => x.Name.Equals(subFolder, StringComparison.InvariantCultureIgnoreCase));
                    if (fold == null)
            {
                        fold = currentFolder.Folders.Add(currentFolder.EnsureProperty(f => f.ServerRelativeUrl).TrimEnd('/') + "/" + subFolder);
                        fold.EnsureProperties(f => f.Folders);
            }

                    currentFolder = fold;
                }
                catch (Exception) { }
            }
            return currentFolder;
        }

        private byte[] GetFileContent(ActionUtils actionUtils)
        {
            // Sources are tried in a fixed order: LocalSrc, then Src, then the scope's default
            // page.
            if (!string.IsNullOrEmpty(LocalSrc))
            {
                //From a file in the Providing package. 
                return GetLocalFileContent(actionUtils, LocalSrc);
            }

            if (string.IsNullOrEmpty(Src))
            {
                //Use the default file template if nothing is specified
                return GetDefaultContent(actionUtils);
            }
            else
            {
                //If its a relative link with % it does not lead to a valid uri
                var uri = new Uri(actionUtils.ReplaceVariables(Src));

                //Load HTML content
                //Use direct API call to bypass security trimmed content
                var path = uri.AbsolutePath;
                // After variable replacement Src must be an absolute URI, or the Uri constructor
                // throws. Only its path is used, and the file is read by server-relative URL from
                // the site collection's root web, so the host part is ignored.
                var srcFile = actionUtils.Context.Site.RootWeb.GetFileByServerRelativeUrl(path);
                var streamResult = srcFile.OpenBinaryStream();
                actionUtils.Context.Load(srcFile);
                // OpenBinaryStream's result is filled only once the query runs, so the stream is
                // read after this call.
                actionUtils.Context.ExecuteQueryRetry();

                using (var ms = new MemoryStream())
                {
                    streamResult.Value.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads files/&lt;Scope&gt;/{Pages}/default.aspx under TemplateRoot, where {Pages} is a
        /// literal folder name, and throws if that file is absent.
        /// </summary>
        private byte[] GetDefaultContent(ActionUtils actionUtils)
        {
            //Get teh default.aspx that is provied in the teamplte binary
            var bytecontent = File.ReadAllBytes(Path.Combine(actionUtils.TemplateRoot, "files", Scope.ToString(),
        "{Pages}/default.aspx"));

            // The UTF-8 round trip lets variables be replaced in the page text before the bytes
            // are returned.
            var content = Encoding.UTF8.GetString(bytecontent);
            content = actionUtils.ReplaceVariables(content);
            bytecontent = Encoding.UTF8.GetBytes(content);
            return bytecontent;
        }

        private byte[] GetLocalFileContent(ActionUtils actionUtils, string fileLocation)
        {
            var filepath = Path.Combine(actionUtils.TemplateRoot, fileLocation);
            byte[] fileContent = null;

            // A file present under TemplateRoot gets variable replacement through a UTF-8 round
            // trip. Otherwise the bytes come from FileStorageManager under a fixed folder prefix
            // and are returned as they are.
            if (File.Exists(filepath))
            {
                fileContent = File.ReadAllBytes(filepath);
                var contentString = Encoding.UTF8.GetString(fileContent);
                contentString = actionUtils.ReplaceVariables(contentString);
                fileContent = Encoding.UTF8.GetBytes(contentString);
    }
            else
            {
                fileContent = actionUtils.FileStorageManager.GetFile("torvovo/PageTemplates/" + fileLocation).Content;
            }
            return fileContent;
        }

        /// <summary>
        /// Will either use the given content type, or try to use the given content type as a site content type and add it to the list.
        /// The server relative link to the content type is returned
        /// </summary>
        private string GetContentTypeID(ActionUtils actionUtils, List list, string contentTypeId)
        {
            actionUtils.Context.Load(list, l => l.ContentTypesEnabled, l => l.ContentTypes);
            actionUtils.Context.Load(list.ParentWeb, w => w.AvailableContentTypes);
            actionUtils.Context.ExecuteQueryRetry();
            // List-level copies of a content type carry the parent ID followed by "00" and a
            // suffix. For example, parent 0x0101AB matches list copy 0x0101AB00..., so this prefix
            // test finds a copy already on the list.
            var localCT = list.ContentTypes.FirstOrDefault(c => c.StringId.StartsWith(contentTypeId + "00"));

            if (localCT == null)
            {
                // Falls back to an exact ID match among the web's available content types. A match
                // is attached to the list and the new list-level ID is returned, while an ID found
                // nowhere is returned unchanged.
                var siteCt = list.ParentWeb.AvailableContentTypes.FirstOrDefault(c => c.StringId.Equals(contentTypeId));
                if (siteCt != null)
                {
                    localCT = list.ContentTypes.AddExistingContentType(siteCt);
                    actionUtils.Context.Load(localCT, c => c.StringId);
                    actionUtils.Context.ExecuteQueryRetry();

                    return localCT.StringId;
                }
                else
                    return contentTypeId;
            }

            return localCT.StringId;
        }
    }
}
