using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Noticeboard.BLL.Objects;

namespace Noticeboard.BLL.Managers
{
    /// <summary>
    /// Noticeboard views (table NB_View); each view shows the channels of its own channel set.
    /// </summary>
    public class ViewManager
    {
        private readonly IUnitOfWork _unitOfWork;

        public ViewManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Stores a new view with a new, empty channel set; returns it with its channel set id.
        /// </summary>
        public ViewDto CreateView(ViewDto viewDto)
        {
            var channelSet = new NB_ChannelSet();
            _unitOfWork.GetRepository<NB_ChannelSet>().Add(channelSet);
            // The channel set is saved first so its generated id exists for the view's
            // ChannelSetID.
            _unitOfWork.SaveChanges();
            _unitOfWork.GetRepository<NB_View>().Add(new NB_View
            {
                ViewID = viewDto.Id,
                DeviceIdentifier = viewDto.DeviceIdentifier,
                ExtendedProperties = viewDto.ExtendedProperties,
                ChannelSetID = channelSet.ChannelSetID
            });
            _unitOfWork.SaveChanges();
            // Returns a new DTO; the one passed in is left unchanged.
            return new ViewDto
            {
                Id = viewDto.Id,
                DeviceIdentifier = viewDto.DeviceIdentifier,
                ExtendedProperties = viewDto.ExtendedProperties,
                ChannelSetId = channelSet.ChannelSetID
            };
        }
    }
}
