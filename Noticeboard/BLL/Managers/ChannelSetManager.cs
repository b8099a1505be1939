/*
 * Keeps per-channel-set rows for Noticeboard channels through the unit of work: a visibility flag
 * for each channel in a set, and the mandatory principals of each set and channel. Both methods
 * look for an existing row first, so repeated calls update or skip rather than add duplicates, and
 * each method saves right away.
 */
using System.Linq;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Noticeboard.BLL.Managers
{
    /// <summary>
    /// The channels of a view's channel set: which are visible, and the principals who always see them.
    /// </summary>
    public class ChannelSetManager
    {
        private readonly IUnitOfWork _unitOfWork;

        public ChannelSetManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public void SetChannelVisiblity(int channelSetId, int channelId, bool visible)
        {
            var repository = _unitOfWork.GetRepository<NB_ChannelSetChannel>();
            // FirstOrDefault returns null when the set has no row for this channel; a row is then
            // added, and Visible is set below.
            var channelSetChannel = repository.Query().FirstOrDefault(x => x.ChannelSetID == channelSetId && x.ChannelID == channelId);
            if (channelSetChannel == null)
            {
                channelSetChannel = new NB_ChannelSetChannel { ChannelSetID = channelSetId, ChannelID = channelId };
                repository.Add(channelSetChannel);
            }
            // Set after Add, so the flag applies to a new row and to an existing one alike, and
            // one SaveChanges writes it.
            channelSetChannel.Visible = visible;
            _unitOfWork.SaveChanges();
        }

        public void AddMandatoryPrincipal(PrincipalDto principal, int channelSetId, int channelId)
        {
            var repository = _unitOfWork.GetRepository<NB_ChannelSetMandatoryPrincipal>();
            // When the set, channel and principal triple already exists, nothing is added and
            // nothing is saved. principal must not be null, since its PrincipalID is read.
            if (!repository.Query().Any(x => x.ChannelSetID == channelSetId && x.ChannelID == channelId && x.PrincipalID == principal.PrincipalID))
            {
                repository.Add(new NB_ChannelSetMandatoryPrincipal { ChannelSetID = channelSetId, ChannelID = channelId, PrincipalID = principal.PrincipalID });
                _unitOfWork.SaveChanges();
            }
        }
    }
}
