/*
 * Copies a channel's name and permission settings onto the list item behind its SharePoint folder.
 * Sync gets the folder's list item, writes the Title, then sets permissions. When the channel
 * breaks inheritance, the item is given unique permissions, all its role assignments are removed,
 * and principals from the channel's ReadWrite rights are added back one by one; otherwise any
 * unique permissions are reset to inherit. Each step runs its own ExecuteQueryRetry on the shared
 * context, so the steps reach the server in order and a failure partway leaves the earlier steps
 * applied.
 */
using Noticeboard.BLL;
using Noticeboard.BLL.SharePointSync;
using Briretro.DAL.EF.DAL;
using System.Linq;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Managers;
using Briretro.BLL.Extensions.SharePoint;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api
{
    public class SyncChannelInformationToFolder
    {
        private readonly INoticeboardDatastore _noticeboardDatastore;
        private readonly ILogger _logger;

        public SyncChannelInformationToFolder(INoticeboardDatastore noticeboardDatastore, ILogger logger)
        {
            _noticeboardDatastore = noticeboardDatastore;
            _logger = logger;
        }

        /// <summary>
        /// Takes an existing folder, such as the one AddChannel.Add returns; errors are logged and
        /// rethrown.
        /// </summary>
        public ListItem Sync(NB_Channel channel, Folder folder)
        {
            try
            {
                _logger.Info($"Synchronizing channel in SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}");

                var listItem = GetListItem(folder);
                SetFieldValues(channel, listItem);
                SetPermissions(channel, listItem);

                _logger.Info($"Channel synchronized successfully in SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}, SharePointItemId: {listItem.Id}");
                return listItem;
            }
            catch (System.Exception ex)
            {
                _logger.Error($"Error synchronizing channel in SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}. Error: {ex.Message}\nStackTrace: {ex.StackTrace}");
                throw;
            }
        }

        private ListItem GetListItem(Folder folder)
        {
            try
            {
                // ListItemAllFields is the list item that carries the folder's field values and
                // permissions.
                var listItem = folder.EnsureProperty(f => f.ListItemAllFields);
                _logger.Info($"Retrieved ListItem for folder in SharePoint. FolderServerRelativeUrl: {folder.ServerRelativeUrl}, SharePointItemId: {listItem.Id}");
                return listItem;
            }
            catch (System.Exception ex)
            {
                _logger.Error($"Error getting ListItem for folder in SharePoint. FolderServerRelativeUrl: {folder.ServerRelativeUrl}. Error: {ex.Message}\nStackTrace: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Only Title changes; the folder's leaf name, the ChannelID, is left as it is.
        /// </summary>
        private void SetFieldValues(NB_Channel channel, ListItem item)
        {
            item["Title"] = channel.Name;
            item.Update();
            _noticeboardDatastore.Context.ExecuteQueryRetry();
        }

        private void SetPermissions(NB_Channel channel, ListItem item)
        {
            // Existing role assignments are cleared only for channels that break inheritance, so
            // the grants below start from an empty set.
            if (channel.BreakRightsInherit)
            {
                BreakRoleInheritanceIfNeeded(item);
                RemoveAllPermissions(item);
            }
            else
            {
                // Returning here skips the rights loop, so the channel's rights are not applied
                // when it inherits.
                ResetRoleInheritanceIfNeeded(item);
                return;
            }

            // Only rights at the ReadWrite level are granted here; rights at other levels are not
            // added.
            var canReadWrite = channel.NB_ChannelRights.Where(x => x.Level == RightLevel.ReadWrite).ToList();
            foreach (var right in canReadWrite)
            {
                AddPrincipalWithRole(item, right.Principal, RoleType.Reader);
            }
        }

        /// <summary>
        /// The assignments are copied into a list before deleting, and all deletions are sent in
        /// one query.
        /// </summary>
        private void RemoveAllPermissions(ListItem item)
        {
            _noticeboardDatastore.Context.Load(item, i => i.RoleAssignments);
            _noticeboardDatastore.Context.ExecuteQueryRetry();

            var roleAssignements = item.RoleAssignments.ToList();
            foreach (var assigment in roleAssignements)
            {
                assigment.DeleteObject();
            }

            _noticeboardDatastore.Context.ExecuteQueryRetry();
        }

        /// <summary>
        /// BreakRoleInheritance(false, true) copies no role assignments from the parent and clears
        /// unique permissions on child objects so they inherit from this item; it runs only when
        /// the item still inherits.
        /// </summary>
        private void BreakRoleInheritanceIfNeeded(ListItem item)
        {
            _noticeboardDatastore.Context.Load(item, i => i.HasUniqueRoleAssignments);
            _noticeboardDatastore.Context.ExecuteQueryRetry();

            if (!item.HasUniqueRoleAssignments)
            {
                item.BreakRoleInheritance(false, true);
                _noticeboardDatastore.Context.ExecuteQueryRetry();
            }
        }

        /// <summary>
        /// Resetting only when the item has unique permissions avoids an extra server call for
        /// items that already inherit.
        /// </summary>
        private void ResetRoleInheritanceIfNeeded(ListItem item)
        {
            _noticeboardDatastore.Context.Load(item, i => i.HasUniqueRoleAssignments);
            _noticeboardDatastore.Context.ExecuteQueryRetry();

            if (item.HasUniqueRoleAssignments)
            {
                item.ResetRoleInheritance();
                _noticeboardDatastore.Context.ExecuteQueryRetry();
            }
        }

        private void AddPrincipalWithRole(ListItem item, Briretro.DAL.EF.DAL.Principal principal, RoleType roleType)
        {
            // The role definition is chosen by its built-in type rather than by its display name.
            var roleDefinition = _noticeboardDatastore.Context.Web.RoleDefinitions.GetByType(roleType);

            try
            {
                var user = _noticeboardDatastore.Context.Web.EnsurePrincipal(new Briretro.BLL.Objects.PrincipalDto(principal));

                // A binding collection holds the role definition that is bound to the principal in
                // this one assignment.
                var roleDB = new RoleDefinitionBindingCollection(_noticeboardDatastore.Context);
                roleDB.Add(roleDefinition);
                item.RoleAssignments.Add(user, roleDB);
                _noticeboardDatastore.Context.ExecuteQueryRetry();
            }
            catch (System.Exception)
            {

            }
        }
    }
}
