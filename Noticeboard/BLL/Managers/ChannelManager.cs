/*
 * Creates Noticeboard channel rows through the shared unit of work and links each new channel to
 * existing content types by their ids.
 */
using System;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Noticeboard.BLL.Objects;

namespace Noticeboard.BLL.Managers
{
    /// <summary>
    /// Noticeboard channels (table NB_Channel).
    /// </summary>
    public class ChannelManager
    {
        private readonly IUnitOfWork _unitOfWork;

        public ChannelManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Stores a new channel under its parent (none when ParentId is 0) with its content types; returns its id.
        /// </summary>
        public int CreateUpdateChannel(ChannelDto channelDto)
        {
            // Only the ids are used. ContentTypes must not be null, or Select throws.
            var contentTypeIds = channelDto.ContentTypes.Select(x => x.Id).ToList();
            var channel = new NB_Channel
            {
                Name = channelDto.Name,
                ParentID = channelDto.ParentId > 0 ? channelDto.ParentId : (int?)null,
                BreakRightsInherit = channelDto.BreakRightsInheritance,
                CanContainItems = channelDto.CanContainItems,
                SortOrder = channelDto.SortOrder,
                Modified = DateTime.Now,
                NB_ContentType = _unitOfWork.GetRepository<NB_ContentType>().Query().Where(x => contentTypeIds.Contains(x.ContentTypeID)).ToList()
            };
            _unitOfWork.GetRepository<NB_Channel>().Add(channel);
            // The id is read only after SaveChanges, so a key the store assigns on insert is the
            // one returned.
            _unitOfWork.SaveChanges();
            return channel.ChannelID;
        }
    }
}
