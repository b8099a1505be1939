/*
 * Builds a new noticeboard web part. It first creates a view with fixed web part settings, then
 * creates one channel per name in the input and wires each channel into the view's channel set.
 * Each channel is made visible in the view and gets the default principal as a mandatory
 * SharePoint group. The view id is stored in the shared context data under viewId and returned to
 * the caller.
 */
using MoreLinq;
using System;
using System.Linq;
using Briretro.BLL.Context;
using Briretro.BLL.IoC;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;

namespace Noticeboard.BLL.SiteTemplateActions
{
    public class NoticeboardCreator : INoticeboardCreator
    {
        private IContextData contextData;

        public NoticeboardCreator(IContextData contextData)
        {
            this.contextData = contextData;
        }

        public Guid Create(string webId, string channelNames, int parentId)
        {
            var viewId = System.Guid.NewGuid();

            var view = Ioc.Resolve<ViewManager>().CreateView(new ViewDto()
            {
                Id = viewId,
                DeviceIdentifier = "Webpart",
                ExtendedProperties = @"{
                ""itemsPerPage"": 5,
                ""maxNumberOfPages"": 10,
                ""defaultSelection"": ""All"",
                ""hideToolbar"": false,
                ""archiveUrl"": null,
                ""overviewTemplate"": ""Noticeboard/Templates/ViewTemplates/Webpart/Overview/default.html"",
                ""showItemTemplate"": ""Noticeboard/Templates/ViewTemplates/Webpart/ShowItem/default.html""
                }".Trim()
            });

            // Names are separated by #! and empty pieces are dropped, so News#!Events#! yields
            // News and Events. An empty input creates the view with no channels.
            var channelNamesArray = channelNames.Split(new string[] { "#!" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var channelName in channelNamesArray)
            {
                // Each channel breaks rights inheritance, sits under parentId with sort order 1,
                // and accepts every content type that is currently active. The content types are
                // fetched again for each channel.
                var channelId = Ioc.Resolve<ChannelManager>().CreateUpdateChannel(new ChannelDto()
                {
                    BreakRightsInheritance = true,
                    CanContainItems = true,
                    ContentTypes = Ioc.Resolve<ContentTypeManager>().GetContentTypes().Where(ct => ct.IsActive == true).ToList(),
                    Name = channelName,
                    ParentId = parentId,
                    SortOrder = 1
                });

                var channelSetManager = Ioc.Resolve<ChannelSetManager>();
                // ChannelSetId.Value throws if the created view has no channel set id, so
                // CreateView must return one.
                channelSetManager.SetChannelVisiblity(view.ChannelSetId.Value, channelId, true);

                channelSetManager.AddMandatoryPrincipal(new PrincipalDto() { PrincipalID = Ioc.Resolve<Briretro.BLL.Managers.PrincipalManager>().DefaultPrincipalId, LoginName = Ioc.Resolve<Briretro.BLL.Managers.PrincipalManager>().DefaultPrincipalLoginName, Type = PrincipalType.SharePointGroup }, view.ChannelSetId.Value, channelId);
            }

            contextData.AddContextItem("viewId", viewId);

            return viewId;
        }
    }
}
