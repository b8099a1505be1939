using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

namespace TemplateManager.BLL
{
    public enum UploadState
    {
        Success,
        Failure_ExistWithSameContent
    }

    public static class WebExtensions
    {
        /// <summary>
        /// Uploads the template file src (under ~/Templates) to fileUrl (relative to the web), making the folders on
        /// the way and checking out an existing file. When the file is there with the same content, onState is asked
        /// (Failure_ExistWithSameContent): true uploads it again (the callback removed it), false leaves it (null is returned).
        /// </summary>
        public static File UploadFile(this Web web, string fileUrl, string src, Func<UploadState, bool> onState)
        {
            // MapPath needs the ASP.NET hosting environment; src is resolved under the app's
            // Templates folder.
            var content = System.IO.File.ReadAllBytes(Path.Combine(HostingEnvironment.MapPath("~/Templates"), src));
            var url = web.EnsureProperty(w => w.ServerRelativeUrl).TrimEnd('/') + "/" + fileUrl.TrimStart('/');
            var existing = web.GetFileByServerRelativeUrl(url);
            web.Context.Load(existing, f => f.Exists);
            web.Context.ExecuteQueryRetry();
            if (existing.Exists)
            {
                // The query must run before the stream's Value can be read.
                var stream = existing.OpenBinaryStream();
                web.Context.ExecuteQueryRetry();
                using (stream.Value)
                using (var current = new MemoryStream())
                {
                    stream.Value.CopyTo(current);
                    // Only byte-identical content consults onState. Different content is always
                    // overwritten, and false from the callback returns null without uploading.
                    if (current.ToArray().SequenceEqual(content) && !onState(UploadState.Failure_ExistWithSameContent))
                    {
                        return null;
                    }
                }
            }
            var folder = web.RootFolder;
            // Every segment but the last (the file name) is a folder: "a/b/c.txt" gives a, then b.
            // Matching ignores case, and missing folders are created.
            foreach (var name in fileUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).AsEnumerable().Reverse().Skip(1).Reverse())
            {
                folder = folder.EnsureProperty(f => f.Folders).FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    ?? folder.Folders.Add(folder.EnsureProperty(f => f.ServerRelativeUrl).TrimEnd('/') + "/" + name);
            }
            // Overwrite replaces any file already there; Url is the full server-relative url.
            var file = folder.Files.Add(new FileCreationInformation { Url = url, Overwrite = true, Content = content });
            web.Context.Load(file);
            // EnableMinorVersions of the list is loaded along with the file, in the same request.
            web.Context.Load(file.ListItemAllFields, i => i.ParentList.EnableMinorVersions);
            web.Context.ExecuteQueryRetry();
            return file;
        }
    }
}
