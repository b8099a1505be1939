/*
 * Base decorator that forwards Remove and RemoveAll to a wrapped storage, so subclasses such as
 * the channel storage add operations while inheriting removal.
 */
using SharePointSync = Noticeboard.BLL.SharePointSync;
using System.Collections.Generic;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint
{
    public class SharePointStorageDecorator : ISharePointStorage
    {
        private readonly ISharePointStorage _storage;
        public SharePointStorageDecorator(ISharePointStorage storage)
        {
            _storage = storage;
        }
        
        public void Remove(int destinationId)
        {
            _storage.Remove(destinationId);
        }

        public void RemoveAll()
        {
            _storage.RemoveAll();
        }
    }
}
