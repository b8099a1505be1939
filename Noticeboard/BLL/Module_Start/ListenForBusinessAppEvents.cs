/*
 * Keeps the channel permissions stored in the database in step with role changes reported by the
 * business app integration. ApplicationStart hands the private callback to the integration. Each
 * later roles-updated notification for a web then rewrites the rights of every channel whose
 * permission target is that web. Read principals become ReadItem rights and write principals
 * Administrator rights, replacing whatever the channel held before, and all changes are saved in
 * one call.
 */
using Noticeboard.IL;
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Configuration;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Microsoft.SharePoint.Client;

namespace Noticeboard.BLL.Module_Start
{
    public class ListenForBusinessAppEvents : IMeldeviaModule
    {
        private readonly BusinessAppIntegration businessAppIntegration;

        public ListenForBusinessAppEvents(BusinessAppIntegration businessAppIntegration)
        {
            this.businessAppIntegration = businessAppIntegration;
        }

        public void ApplicationReady()
        {
        }

        public void ApplicationStart()
        {
            businessAppIntegration.RegisterCallbackForRolesUpdated(Callback);
        }

        /// <summary>
        /// Each notification opens its own database context, so no state carries over between
        /// calls. A principal in both lists gets two rows, one per level, and two empty lists leave
        /// the matched channels with no rights.
        /// </summary>
        private void Callback(Guid webId, IEnumerable<PrincipalDto> readPrincipals, IEnumerable<PrincipalDto> writePrincipals)
        {
            using (var db = new MeldeviaContainer())
            {
                // The Guid is compared as text in its default hyphenated form, so only targets
                // stored in that form match. ToList loads the channels before any of them is
                // changed.
                db.NB_Channel.Where(channel => channel.PermissionTarget == webId.ToString() && channel.PermissionTargetType == (int)PermissionTargetType.Web)
                             .ToList()
                             .ForEach(channel =>
                             {
                                 // The old rows are copied to a list first so the navigation
                                 // collection is not changed while it is read. RemoveRange marks
                                 // them for deletion and Clear detaches them from the channel.
                                 db.NB_ChannelRights.RemoveRange(channel.NB_ChannelRights.ToList());
                                 channel.NB_ChannelRights.Clear();
                                 channel.NB_ChannelRights = readPrincipals.Select(principal => new NB_ChannelRights()
                                                                                            {
                                                                                                PrincipalID = principal.PrincipalID,
                                                                                                ChannelID = channel.ChannelID,
                                                                                                Level = RightLevel.ReadItem,
                                                                                            })
                                                                         .Concat(writePrincipals.Select(principal => new NB_ChannelRights()
                                                                                                                    {
                                                                                                                        PrincipalID = principal.PrincipalID,
                                                                                                                        ChannelID = channel.ChannelID,
                                                                                                                        Level = RightLevel.Administrator,
                                                                                                                    }))
                                                                         .ToList();
                             });

                // One save covers the deletions and insertions for all matched channels, and
                // nothing is written if an exception occurs earlier.
                db.SaveChanges();
            }
        }
    }
}
