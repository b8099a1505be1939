/*
 * Outcome of one SharePoint write; the callers shown set SharePointItemId and SyncTime only on
 * success, and Message only on error.
 */
using System;

namespace Noticeboard.BLL.SharePointSync.Data
{
    public class StoredInSharePointResult
    {
        public StoredInSharePointResultAction ActionResult { get; set; }
        public string Message { get; set; }
        public int SharePointItemId { get; set; }
        public DateTime SyncTime { get; set; }
    }
}
