/*
 * Writes a channel to SharePoint as new or over a destination id, returning the outcome.
 */
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint
{
    public interface ISharePointStorageChannels : ISharePointStorage
    {
        StoredInSharePointResult Add(NB_Channel channel);
        StoredInSharePointResult Update(int destinationId, NB_Channel channel);
    }
}
