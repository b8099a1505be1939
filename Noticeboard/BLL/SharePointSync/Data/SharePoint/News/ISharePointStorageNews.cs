/*
 * Writes a news item to SharePoint; one item can give several results and destinations, so Add and
 * Update work on sequences.
 */
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.News
{
    public interface ISharePointStorageNews : ISharePointStorage
    {
        IEnumerable<StoredInSharePointResult> Add(NB_Item newsItem);
        IEnumerable<StoredInSharePointResult> Update(IEnumerable<int> destinationIds, NB_Item newsItem);
    }
}
