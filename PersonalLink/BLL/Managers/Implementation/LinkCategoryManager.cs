/*
 * Builds and edits link categories for views. It reads corporate categories with their links, and
 * creates, updates and deletes both per-view user categories and corporate categories. It also
 * assembles each view's category list for an admin or a user. Reading runs getCategories, which
 * ensures the Uncategorized category exists, moves personal links out of deleted categories and
 * gathers ViewInfo. Then processCategory merges, for each category, the default principal's stored
 * link order with the viewer's own order and drops links that are denied or that the viewer may
 * not see. Writing runs through SetLinkAndCategoryOrder, which stores the category order and the
 * per-category link orders as comma-separated id strings. Every change goes through the shared
 * IUnitOfWork and is persisted only when SaveChanges runs, apart from the two helpers that open
 * their own MeldeviaContainer.
 */
using PersonalLink.BLL.Managers.Contracts;
using PersonalLink.BLL.Objects;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace PersonalLink.BLL.Managers.Implementation
{
    /// <summary>
    /// Keeps no mutable state beyond the injected services, so all calls work against the same unit
    /// of work passed to the constructor.
    /// </summary>
    public class LinkCategoryManager : ILinkCategoryManager
    {
        /// <summary>
        /// getOrAddDefaultCategory looks up or creates the default category by this name per view,
        /// and getCategories sorts that category to the front.
        /// </summary>
        private const string uncategorizedCategoryName = "Uncategorized";
        /// <summary>
        /// Supplies DefaultPrincipalId, which marks the admin or default order rows, and the
        /// current principal used on the user paths.
        /// </summary>
        internal readonly IPrincipalManager _principalManager;
        internal readonly ILinkCollectionUtility _linkCollectionUtility;
        internal readonly ILogger _logger;
        /// <summary>
        /// Shared by every public method, so entities queued by one call are committed by whichever
        /// SaveChanges runs next.
        /// </summary>
        internal readonly IUnitOfWork _unitOfWork;
        internal readonly ICategoryOrderManager _categoryOrderManager;

        public LinkCategoryManager(IPrincipalManager principalManager, ILinkCollectionUtility linkCollectionUtility, ILogger logger, IUnitOfWork unitOfWork, ICategoryOrderManager categoryOrderManager)
        {
            this._principalManager = principalManager;
            this._categoryOrderManager = categoryOrderManager;
            this._linkCollectionUtility = linkCollectionUtility;
            this._logger = logger;
            this._unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Loads every PL_Category with its links and link viewers eagerly included, then projects
        /// each one into a CategoryDto whose links carry their viewers as PrincipalDto entries.
        /// </summary>
        public List<CategoryDto> GetCorporateCategories()
        {
            var result = _unitOfWork.GetRepository<PL_Category>()
                .Query(c => c.PL_Link, c => c.PL_Link.Select(l => l.PL_LinkViewer))
                .Select(c =>
                   new CategoryDto()
                   {
                       Id = c.CategoryID,
                       Name = c.Name,
                       IsSystemCategory = c.IsSystemCategory,
                       Links = c.PL_Link.Select(l => new LinkDto
                       {
                           Id = l.LinkID,
                           CorporateCategoryID = l.CategoryID.Value,
                           Name = l.Name,
                           Type = l.Type,
                           Url = l.Url,
                           Description = l.Description,
                           ImageUrl = l.ImageUrl,
                           OpenInNewWindow = l.OpenInNewWindow,
                           PrincipalID = l.PrincipalID,
                           LinkViewers = l.PL_LinkViewer.Where(x => x.LinkID == l.LinkID)
                           .Select(t => new PrincipalDto
                           {
                               PrincipalID = t.PrincipalID,
                               DisplayName = t.Principal.DisplayName,
                               GroupId = t.Principal.GroupId,
                               LoginName = t.Principal.LoginName,
                               Type = t.Principal.Type
                           })
                           .ToList(),
                           BackgroundColor = l.BackgroundColor,
                           FontColor = l.FontColor,
                           IconName = l.IconName,
                           IsRound = l.IsRound,
                           UseIcon = l.UseIcon,
                           IsSystemLink = l.IsSystemLink
                       }).ToList()
                   }).ToList();
            return result;
        }

        /// <summary>
        /// Resolves the view by key and defers to the overload that takes the entity.
        /// </summary>
        public List<CategoryDto> GetCategoriesForAdmin(Guid viewId)
        {
            var view = _unitOfWork.GetRepository<PL_View>().GetByKey(viewId);
            return GetCategoriesForAdmin(view);
        }

        public List<CategoryDto> GetCategoriesForAdmin(PL_View view)
        {
            // Passes DefaultPrincipalId as the viewer, so processCategory always takes its admin
            // branch and reads only the default principal's order rows.
            return getCategories(view, false, _principalManager.DefaultPrincipalId, isAdmin: true);
        }

        public List<CategoryDto> GetCategoriesForUser(Guid viewId)
        {
            var view = _unitOfWork.GetRepository<PL_View>().GetByKey(viewId);
            return GetCategoriesForUser(view);
        }

        /// <summary>
        /// Lists categories for the current principal with other users' personal links excluded.
        /// </summary>
        public List<CategoryDto> GetCategoriesForUser(PL_View view)
        {
            try
            {
                var currentPrincipal = _principalManager.GetCurrentPrincipal();
                _unitOfWork.GetRepository<PL_LinkOrder>()
                    .Query()
                    .Any(lo => lo.ViewID == view.ViewID && lo.PrincipalID == currentPrincipal.PrincipalID);
                var viewerId = currentPrincipal.PrincipalID;
                // Runs with isAdmin false, so personal links are included whenever the view allows
                // them.
                return getCategories(view, true, viewerId, isAdmin: false);
            }
            catch (Exception)
            {
                // Any exception raised while building the list is swallowed, so callers get an
                // empty list and cannot tell a failure apart from a view with no categories.
                return new List<CategoryDto>();
            }
        }
        /// <summary>
        /// Returns only the id and name, or null when no user category has that key.
        /// </summary>
        public CategoryDto GetUserCategory(int categoryId)
        {
            CategoryDto result = null;
            var PL_userCatrogory = _unitOfWork.GetRepository<PL_UserCategory>().GetByKey(categoryId);
            if (PL_userCatrogory != null)
            {
                result = new CategoryDto()
                {
                    Id = PL_userCatrogory.Id,
                    Name = PL_userCatrogory.Name
                };
            }
            return result;
        }
        /// <summary>
        /// Adds the category under the given view. It returns a DTO built from the saved entity
        /// only when SaveChanges reports at least one written row, and null otherwise.
        /// </summary>
        public CategoryDto AddUserCategory(Guid viewId, CategoryDto categoryToAdd)
        {
            CategoryDto result = null;
            var newCat = _unitOfWork.GetRepository<PL_UserCategory>().Add(
                new PL_UserCategory
                {
                    Id = categoryToAdd.Id,
                    Name = categoryToAdd.Name,
                    ViewId = viewId
                });

            if (_unitOfWork.SaveChanges() > 0)
            {
                result = new CategoryDto()
                {
                    Id = newCat.Id,
                    Name = newCat.Name
                };
            }
            return result;
        }

        /// <summary>
        /// Updates with a new entity built from the DTO, so the id, name and view id all take the
        /// supplied values. The input DTO is returned whatever SaveChanges reports.
        /// </summary>
        public CategoryDto UpdateUserCategory(Guid viewId, CategoryDto categoryToUpdate)
        {
            _unitOfWork.GetRepository<PL_UserCategory>().Update(
               new PL_UserCategory()
               {
                   Id = categoryToUpdate.Id,
                   Name = categoryToUpdate.Name,
                   ViewId = viewId
               });
            _unitOfWork.SaveChanges();

            return categoryToUpdate;
        }

        /// <summary>
        /// Removes every link order row in this category, whatever principal owns it. For each row
        /// it also deletes the UserCustom links listed in that row's order, together with their
        /// viewers, view associations and denial rows, and then deletes the category. A single
        /// SaveChanges at the end commits all of these deletions together.
        /// </summary>
        public bool DeleteUserCategory(int categoryId)
        {
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();
            var linkRepo = _unitOfWork.GetRepository<PL_Link>();
            foreach (var lco in linkOrderRepo.Query().Where(x => x.UserCategoryId == categoryId).ToList())
            {
                if (lco != null)
                {
                    // Parses the stored comma-separated order into link ids; only the UserCustom
                    // links among them are deleted, and other link types stay.
                    var linkIds = _linkCollectionUtility.GetLinkOrderList(lco.Order);
                    // Also delete user's private link
                    linkRepo.Query()
                        .Where(l => linkIds.Contains(l.LinkID) && l.Type == PersonalLinkType.UserCustom)
                        .ToList()
                        .ForEach(link =>
                        {
                            //Delete the link viewers
                            foreach (var linkViewer in link.PL_LinkViewer.ToList())
                            {
                                _unitOfWork.GetRepository<PL_LinkViewer>().Delete(linkViewer);
                            }

                            // Delete from PL_ViewLink
                            link.PL_View.Clear();

                            // Delete from PL_ViewLinkDenied
                            foreach (var viewLinkDenied in link.PL_ViewLinkDenied.ToList())
                            {
                                _unitOfWork.GetRepository<PL_ViewLinkDenied>().Delete(viewLinkDenied);
                            }

                            // Delete the link
                            linkRepo.Delete(link);
                        });
                    // Delete from PL_LinkOrder
                    linkOrderRepo.Delete(lco);
                }
            }
            // Delete from PL_UserCategory
            var cat = _unitOfWork.GetRepository<PL_UserCategory>().GetByKey(categoryId);
            // Clears the remaining association to order rows before the category is deleted by
            // key.
            cat.PL_LinkOrder.Clear();
            _unitOfWork.GetRepository<PL_UserCategory>().Delete(categoryId);
            // Returns true when at least one row was written.
            return _unitOfWork.SaveChanges() > 0;
        }

        /// <summary>
        /// Reads a corporate category by key and returns its id and name, or null when no row has
        /// that key.
        /// </summary>
        public CategoryDto GetCorporateCategory(int categoryId)
        {
            CategoryDto result = null;
            var PL_userCatrogory = _unitOfWork.GetRepository<PL_Category>().GetByKey(categoryId);
            if (PL_userCatrogory != null)
            {
                result = new CategoryDto()
                {
                    Id = PL_userCatrogory.CategoryID,
                    Name = PL_userCatrogory.Name
                };
            }
            return result;
        }
        /// <summary>
        /// Works like AddUserCategory but for PL_Category, which has no view id. It returns null
        /// when nothing is saved.
        /// </summary>
        public CategoryDto AddCorporateCategory(CategoryDto categoryToAdd)
        {
            CategoryDto result = null;
            var newCat = _unitOfWork.GetRepository<PL_Category>().Add(
                new PL_Category
                {
                    CategoryID = categoryToAdd.Id,
                    Name = categoryToAdd.Name
                });

            if (_unitOfWork.SaveChanges() > 0)
            {
                result = new CategoryDto
                {
                    Id = newCat.CategoryID,
                    Name = newCat.Name
                };
            }
            return result;
        }

        /// <summary>
        /// Also writes IsSystemCategory from the DTO, and the input DTO is returned whatever
        /// SaveChanges reports.
        /// </summary>
        public CategoryDto UpdateCorporateCategory(CategoryDto categoryToUpdate)
        {
            _unitOfWork.GetRepository<PL_Category>().Update(
               new PL_Category()
               {
                   CategoryID = categoryToUpdate.Id,
                   Name = categoryToUpdate.Name,
                   IsSystemCategory = categoryToUpdate.IsSystemCategory
               });
            _unitOfWork.SaveChanges();

            return categoryToUpdate;
        }

        /// <summary>
        /// For every link in the category, queues its deletion, strips its id from each link order
        /// whose view links reference it, and deletes its viewers. The category is deleted last,
        /// and one SaveChanges commits everything.
        /// </summary>
        public bool DeleteCorporateCategory(int categoryId)
        {
            var categoryRepo = _unitOfWork.GetRepository<PL_Category>();
            var linkRepo = _unitOfWork.GetRepository<PL_Link>();
            var linkViewerRepo = _unitOfWork.GetRepository<PL_LinkViewer>();
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();

            // Delete the Corporate Links in it
            linkRepo.Query()
               .Where(x => x.CategoryID == categoryId)
               .ToList()
               .ForEach(link =>
               {
                   // Remove from Corporate Category - PL_Link
                   linkRepo.Delete(link);

                   //remove link order
                   linkOrderRepo.Query().Where(lco => lco.PL_ViewLink.Any(vl => vl.LinkID == link.LinkID))
                          .ToList()
                          .ForEach(lco =>
                          {
                              // Asks the utility to remove this link id from the order string.
                              var updatedOrderString = _linkCollectionUtility.UpdateLinkOrderString(lco.Order, LinkOrderOperation.Delete, new[] { link.LinkID });
                              // Only rows whose string actually changed are updated, so unaffected
                              // orders are not marked modified.
                              if (lco.Order != updatedOrderString)
                              {
                                  lco.Order = updatedOrderString;
                                  linkOrderRepo.Update(lco);
                              }
                          });

                   // Delete from PL_LinkViewer
                   linkViewerRepo.Query().Where(x => x.LinkID == link.LinkID)
                       .ToList()
                       .ForEach(viewer => linkViewerRepo.Delete(viewer));
               });

            // Delete from PL_Category
            categoryRepo.Delete(categoryId);
            return _unitOfWork.SaveChanges() > 0;
        }
        /// <summary>
        /// Makes every non-default principal's category order in the view follow a new admin order
        /// while keeping that principal's own relative ordering. Ids missing from the admin list
        /// are removed and new admin ids are appended. For example, a user order of [3,1,2] and a
        /// new admin order of [1,2,4] gives [1,2] after removal and [1,2,4] after appending.
        /// </summary>
        private void EnsureAdminChangeAffectRelatedView(Guid viewId, List<int> newDefaultOrder)
        {
            _categoryOrderManager.GetAllByViewId(viewId).Where(v => v.PrincipalID != _principalManager.DefaultPrincipalId)
              .ToList().ForEach(v =>
              {
                  var resultOrder = v.OrderList;
                  // ToList materialises the ids to remove before the removal runs, so resultOrder
                  // is never changed while it is being enumerated.
                  resultOrder.Where(t2 => !newDefaultOrder.Any(t1 => t2 == t1))
                        .ToList()
                        .ForEach(i => resultOrder.Remove(i));
                  var toBeAddList = newDefaultOrder.Where(t2 => !resultOrder.Any(t1 => t2 == t1)).ToList();
                  resultOrder.AddRange(toBeAddList);
                  // Writes the merged list back as an order string before the update is sent.
                  v.Order = _linkCollectionUtility.GetLinkOrderString(resultOrder.ToArray());
                  _categoryOrderManager.Update(v);
              });
        }

        /// <summary>
        /// Stores the order of the submitted category ids for the given view and principal;
        /// editorLinkId is used as the PrincipalID. With no existing row it creates one. Otherwise
        /// it overwrites the row and, for admin edits only, pushes the new order into other
        /// principals' rows.
        /// </summary>
        private void SetCategoryOrder(Guid viewId, List<CategoryDto> inputCategories, int editorLinkId, bool isAdmin)
        {
            var categoryOrder = _categoryOrderManager.Get(viewId, editorLinkId);
            if (categoryOrder == null)
            {
                // The category ids are taken in the order the caller submitted them.
                int[] list = inputCategories.Select(i => i.Id)
                         .ToArray();
                var categoryDto = new CategoryOrderDto
                {
                    ViewID = viewId,
                    PrincipalID = editorLinkId,
                    Order = _linkCollectionUtility.GetLinkOrderString(list)
                };
                _categoryOrderManager.Create(categoryDto);
            }
            else
            {
                List<int> linkIdList = inputCategories.Select(l => l.Id).ToList();
                string updatedOrderString = _linkCollectionUtility.GetLinkOrderString(linkIdList.ToArray());
                // Reuses the keys of the existing row so the update targets that row.
                var dto = new CategoryOrderDto
                {
                    PrincipalID = categoryOrder.PrincipalID,
                    ViewID = categoryOrder.ViewID,
                    Order = updatedOrderString
                };
                //Update normal member's default order
                _categoryOrderManager.Update(dto);

                //Update admin's other view default order
                if (isAdmin)
                {
                    // Propagation happens only in the update branch; the first admin save through
                    // the create branch does not touch other principals' orders.
                    EnsureAdminChangeAffectRelatedView(viewId, linkIdList);
                }
            }
        }

        /// <summary>
        /// Saves the category order and then one link order row per submitted category for the
        /// editing principal. It returns whether the final SaveChanges wrote anything.
        /// </summary>
        public bool SetLinkAndCategoryOrder(Guid viewId, List<CategoryDto> categories, bool isAdmin)
        {
            var currentUser = _principalManager.GetCurrentPrincipal();
            var linkOrderRepo = _unitOfWork.GetRepository<PL_LinkOrder>();
            var denyRepo = _unitOfWork.GetRepository<PL_ViewLinkDenied>();

            // Admin edits are stored under the default principal, so they become the base order
            // that every user sees merged in processCategory.
            var editorLinkId = isAdmin ? _principalManager.DefaultPrincipalId : currentUser.PrincipalID;

            var deniedLinksIdForUser = new List<int>();
            // For admins the denied list stays empty, so the intersection further down yields
            // nothing and the new order is just the submitted link ids.
            if (!isAdmin)
            {
                deniedLinksIdForUser = denyRepo.Query().Where(dl => dl.PrincipalID == editorLinkId && dl.ViewID == viewId)
                  .Select(dl => dl.LinkID).ToList();
            }

            // Save the link order for current view
            SetCategoryOrder(viewId, categories, editorLinkId, isAdmin);

            foreach (var category in categories)
            {
                // SingleOrDefault throws if more than one row matches, so at most one order row is
                // assumed per principal, category and view.
                var linkOrderForUserCatogory = linkOrderRepo.Query()
                    .SingleOrDefault(lo => lo.PrincipalID == editorLinkId &&
                                     lo.UserCategoryId == category.Id && lo.ViewID == viewId);

                if (linkOrderForUserCatogory == null)
                {
                    // The new row is only handed to the repository if its computed order string
                    // differs from its current null Order.
                    linkOrderForUserCatogory = new PL_LinkOrder
                    {
                        UserCategoryId = category.Id,
                        PrincipalID = editorLinkId,
                        ViewID = viewId
                    };
                }

                var existingOrder = _linkCollectionUtility.GetLinkOrderList(linkOrderForUserCatogory.Order);
                // Only link ids above zero are kept from the submitted links.
                var orderForNewlinks = category.Links.Where(cl => cl.Id > 0).Select(l => l.Id).ToList();
                // Keeps from the stored order only ids the user has denied, then appends the
                // submitted ids. For example, a stored order "4,7,9" with denied {7} and submitted
                // [9,4] gives [7,9,4], so denied ids stay recorded in the row.
                var newOrder = existingOrder.Intersect(deniedLinksIdForUser).Concat(orderForNewlinks).ToArray();
                string orderString = _linkCollectionUtility.GetLinkOrderString(newOrder);
                // Unchanged orders are skipped, so no update is queued for them.
                if (linkOrderForUserCatogory.Order != orderString)
                {
                    linkOrderForUserCatogory.Order = orderString;
                    linkOrderRepo.AddOrUpdate(linkOrderForUserCatogory);
                }
            }
            // Commits the link order rows queued in this method.
            return _unitOfWork.SaveChanges() > 0;
        }

        #region Private Methods
        /// <summary>
        /// Builds the category list for one viewer. It ensures the default category exists, moves
        /// personal links out of orders whose categories are gone, gathers ViewInfo, and then fills
        /// each category's links through processCategory.
        /// </summary>
        private List<CategoryDto> getCategories(PL_View view, bool excludeOtherUsersLinks, int viewerId, bool isAdmin)
        {
            // Corporate and user-custom links are always eligible; personal links are added only
            // for non-admin viewers when the view allows them.
            var linkTypes = new List<PersonalLinkType>() { PersonalLinkType.CorporateLink, PersonalLinkType.UserCustom };
            //user is allowed to have his own links
            if (!isAdmin && view.AllowPersonalLinks)
            {
                linkTypes.Add(PersonalLinkType.PersonalLink);
            }

            // This may call SaveChanges, so the default category has a real id before it is used
            // below.
            var uncategorizedCategory = getOrAddDefaultCategory(_unitOfWork, view);

            var result = _unitOfWork.GetRepository<PL_UserCategory>()
                      .Query().Where(c => c.ViewId == view.ViewID)
                      .Select(uc => new CategoryDto() { Id = uc.Id, Name = uc.Name })
                      .ToList();

            var existingUserCategoryIds = result.Select(x => x.Id).ToList();
            // Must run before initViewInfo and processCategory so that personal links from deleted
            // categories are already appended to the Uncategorized order when orders are read.
            cleanupDeletedCategories(_unitOfWork, viewerId, view, uncategorizedCategory.Id, existingUserCategoryIds);
            var viewInfo = initViewInfo(_unitOfWork, view, viewerId);

            // OrderBy on a bool puts false first, so Uncategorized leads, and the stable sort
            // keeps the query order for the rest.
            var reorderCategoryList = result.OrderBy(lu => lu.Id != uncategorizedCategory.Id).ToList();
            reorderCategoryList.ForEach(cat => processCategory(_unitOfWork, view, viewerId, cat, linkTypes, excludeOtherUsersLinks, viewInfo, isAdmin));
            return reorderCategoryList;
        }
        /// <summary>
        /// Gathers per-viewer data for the view: the viewer's personal link ids, denied link ids,
        /// corporate links absent from every admin order in the view, and all ids in the viewer's
        /// own orders.
        /// </summary>
        private ViewInfo initViewInfo(IUnitOfWork uow, PL_View view, int viewerId)
        {
            var denyRepo = uow.GetRepository<PL_ViewLinkDenied>();
            var linkRepo = uow.GetRepository<PL_Link>();
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();
            var result = new ViewInfo();
            result.PersonalLinkIds = linkRepo.Query().Where(l => l.PrincipalID == viewerId && l.Type == PersonalLinkType.PersonalLink).Select(l => l.LinkID).ToList();
            result.DeniedLinkIds = denyRepo.Query().Where(dl => dl.PrincipalID == viewerId && dl.ViewID == view.ViewID)
                     .Select(dl => dl.LinkID).ToArray();
            var corporateLinkIds = linkRepo.Query().Where(l => l.Type == PersonalLinkType.CorporateLink).Select(l => l.LinkID).ToList();

            // Loads the default principal's and the viewer's order rows for this view in one
            // query, and both subsets are split from it in memory.
            var allLinkOrders = linkOrderRepo.Query().Where(lo => (lo.PrincipalID == _principalManager.DefaultPrincipalId || lo.PrincipalID == viewerId)
                    && lo.ViewID == view.ViewID)
                    .ToList();

            var allAdminLinkIds = new List<int>();
            allLinkOrders.Where(x => x.PrincipalID == _principalManager.DefaultPrincipalId)
                .ToList()
                .ForEach(lo =>
                {
                    var adminOrderListLinks = _linkCollectionUtility.GetLinkOrderList(lo.Order);
                    allAdminLinkIds.AddRange(adminOrderListLinks);
                });
            // For example, corporate links {1,2,3} with admin orders "1" and "3" give [2].
            result.NotAssignedCorpLinkIds = corporateLinkIds.Except(allAdminLinkIds).ToList();

            // lo?.Order passes null for a null row, and the utility handles parsing the string.
            result.AllUsersLinks = allLinkOrders.Where(x => x.PrincipalID == viewerId).SelectMany(lo => _linkCollectionUtility.GetLinkOrderList(lo?.Order)).ToList();
            return result;
        }

        /// <summary>
        /// Fills cat.Links for one category. It starts from the default principal's order and, for
        /// a non-default viewer in a view with personal links, merges in the viewer's order and
        /// stores the displayed result back as that viewer's order. Otherwise it shows the admin
        /// order only.
        /// </summary>
        private void processCategory(IUnitOfWork uow, PL_View view, int viewerId, CategoryDto cat, List<PersonalLinkType> linkTypes, bool excludeOtherUsersLinks, ViewInfo viewInfo, bool isAdmin)
        {
            var linkRepo = uow.GetRepository<PL_Link>();
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();

            // Admin order links
            var linkOrderForUserCatogory = linkOrderRepo.Query()
                .SingleOrDefault(lo => lo.PrincipalID == _principalManager.DefaultPrincipalId && lo.UserCategoryId == cat.Id && lo.ViewID == view.ViewID);
            
            // A missing admin row becomes an unsaved empty row, so its Order is null and the admin
            // list below is empty.
            if (linkOrderForUserCatogory == null)
            {
                linkOrderForUserCatogory = new PL_LinkOrder();
                linkOrderForUserCatogory.UserCategoryId = cat.Id;
                linkOrderForUserCatogory.PrincipalID = _principalManager.DefaultPrincipalId;
                linkOrderForUserCatogory.ViewID = view.ViewID;
            }
            var linkIdsOrderString = linkOrderForUserCatogory.Order;
            // The admin string is split without normalisation, so every segment must parse as an
            // integer.
            List<int> adminOrderListLinks = !string.IsNullOrWhiteSpace(linkIdsOrderString) ? linkIdsOrderString.Split(',').Select(int.Parse).ToList() : new List<int>();

            // Admin callers, and users in views that disallow personal links, take the else
            // branch.
            if (viewerId != _principalManager.DefaultPrincipalId && view.AllowPersonalLinks)
            {
                var userLinkOrder = linkOrderRepo.Query()
                    .SingleOrDefault(lo => lo.PrincipalID == viewerId && lo.UserCategoryId == cat.Id && lo.ViewID == view.ViewID);
                if (userLinkOrder == null)
                {
                    userLinkOrder = new PL_LinkOrder();
                    userLinkOrder.UserCategoryId = cat.Id;
                    userLinkOrder.PrincipalID = viewerId;
                    userLinkOrder.ViewID = view.ViewID;
                }
                // User order links in this category
                var linkIdsOrderStringForUser = userLinkOrder.Order ?? "";
                // Normalises stray commas, so for example ",3,,5," becomes ",3,5," and then "3,5"
                // before parsing.
                while (linkIdsOrderStringForUser.Contains(",,"))
                    linkIdsOrderStringForUser = linkIdsOrderStringForUser.Replace(",,", ",");
                if (linkIdsOrderStringForUser.StartsWith(","))
                    linkIdsOrderStringForUser = linkIdsOrderStringForUser.Substring(1);
                if (linkIdsOrderStringForUser.EndsWith(","))
                    linkIdsOrderStringForUser = linkIdsOrderStringForUser.Substring(0, linkIdsOrderStringForUser.Length - 1);
                var userOrderListLinks = !string.IsNullOrWhiteSpace(linkIdsOrderStringForUser) ? linkIdsOrderStringForUser.Split(',').Select(int.Parse).ToList() : new List<int>();

                // Filter links based on orderings
                var allLinks = linkRepo.Query().Where(c => userOrderListLinks.Contains(c.LinkID) || adminOrderListLinks.Contains(c.LinkID)).ToList();
                // Drops admin links the viewer has already placed in another category, so one link
                // is not shown in two categories.
                adminOrderListLinks = excludeAdminLinksInOtherUserExistingOrder(adminOrderListLinks, viewerId, cat, view, allLinks);
                List<int> mergedLinkIdList = mergeLinks(view.AllowUserSortPredefLinks, viewInfo, adminOrderListLinks, userOrderListLinks);
                List<int> filteredLinkIds = excludeDeniedLinks(view.AllowUserDeletePredefLinks, viewInfo.DeniedLinkIds.ToList(), mergedLinkIdList, viewerId);

                // Ordering happens in memory after ToList, putting each link at the first position
                // its id holds in filteredLinkIds.
                cat.Links = linkRepo.Query(l => l.PL_LinkViewer).Where(l => filteredLinkIds.Contains(l.LinkID) && linkTypes.Contains(l.Type))
                   .ToList()
                    .OrderBy(l => filteredLinkIds.IndexOf(l.LinkID))
                    .Select(link => { var dto = mapLinkToDto(link); dto.CorporateCategoryID = link.CategoryID; dto.UserCategoryID = cat.Id; return dto; })
                    .ToList();
                // Exclude other users links
                var otherUsersLinks = cat.Links.Where(catLink => catLink.Type == PersonalLinkType.PersonalLink && catLink.PrincipalID != viewerId)
                    .ToList();
                cat.Links = cat.Links.Except(otherUsersLinks).ToList();
                // The viewer's stored order is replaced by exactly the ids now shown, so filtered
                // or missing ids leave it. The update is only queued here and is saved by a later
                // SaveChanges.
                linkIdsOrderStringForUser = string.Join(",", cat.Links.Select(l => l.Id));
                if (userLinkOrder.Order != linkIdsOrderStringForUser)
                {
                    userLinkOrder.Order = linkIdsOrderStringForUser;
                    linkOrderRepo.AddOrUpdate(userLinkOrder);
                }
            }
            else
            {
                linkTypes = linkTypes.Where(c => !c.Equals(PersonalLinkType.PersonalLink)).ToList();
                // Only the admin order is used, filtered for denial and visibility, with no user
                // order merged.
                List<int> filteredLinkIds = excludeDeniedLinks(view.AllowUserDeletePredefLinks, viewInfo.DeniedLinkIds.ToList(), adminOrderListLinks, viewerId);
                cat.Links = linkRepo.Query()
                    .Where(l => filteredLinkIds.Contains(l.LinkID))
                    .ToList()
                     .OrderBy(l => filteredLinkIds.IndexOf(l.LinkID))
                    .Select(link => { var dto = mapLinkToDto(link); dto.CorporateCategoryID = link.CategoryID; dto.UserCategoryID = cat.Id; return dto; })
                   .ToList();
            }
            // Distinct relies on LinkDto's own equality.
            cat.Links = cat.Links.Distinct().ToList();
        }

        /// <summary>
        /// Filters link ids while keeping their order. Denied ids are removed only when the view
        /// lets users delete predefined links. A link with no viewer rows is always kept. Otherwise
        /// it is kept when a viewer is the default principal or the viewer, when the viewer is the
        /// default principal, or when the viewer belongs directly to one of the viewer groups. A
        /// separate context runs one query per link and one per group check.
        /// </summary>
        private List<int> excludeDeniedLinks(bool allowUserDeletePredefLinks, List<int> deniedLinkIds, List<int> filteredLinkIds, int viwerId)
        {
            try
            {
                if (allowUserDeletePredefLinks)
                {
                    filteredLinkIds = filteredLinkIds.Except(deniedLinkIds).ToList();
                }
                using (var context = new MeldeviaContainer())
                {
                    List<int> visibleLinkIds = new List<int>();

                    foreach (var linkId in filteredLinkIds)
                    {
                        var receiverIds = context.PL_LinkViewers.Where(v => v.LinkID == linkId).Select(v => v.PrincipalID).ToList();
                        if (!receiverIds.Any())
                        {
                            visibleLinkIds.Add(linkId);
                            continue;
                        }
                        // The last condition makes every restricted link visible when listing as
                        // the default principal.
                        bool isMatched = receiverIds.Any(pid => pid == _principalManager.DefaultPrincipalId || pid == viwerId || viwerId == _principalManager.DefaultPrincipalId);

                        if (!isMatched)
                        {
                            foreach (var rId in receiverIds)
                            {
                                // @p0 and @p1 bind positionally to rId and viwerId, and a returned
                                // row means the viewer is a direct member of that group; nested
                                // groups are not followed.
                                if (context.Database
                                    .SqlQuery<int>(@"SELECT 1 FROM PrincipalGrouping 
                              WHERE Groups_PrincipalID = @p0 AND Members_PrincipalID = @p1",
                                    rId, viwerId).Any())
                                {
                                    isMatched = true;
                                    break;
                                }
                            }
                        }

                        if (isMatched)
                        {
                            visibleLinkIds.Add(linkId);
                        }
                    }

                    filteredLinkIds = visibleLinkIds;
                }
                return filteredLinkIds;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Combines the admin and user orders. Without user sorting, all admin ids come first, then
        /// all user ids, so admin [1,2,3] and user [3,5] give [1,2,3,3,5]. With sorting, only admin
        /// ids the user lacks are placed first, giving [1,2,3,5]. Duplicates do no harm later,
        /// since the link query returns each row once and IndexOf uses the first position.
        /// </summary>
        private List<int> mergeLinks(bool allowUserSortPredefLinks, ViewInfo viewInfo, List<int> adminLinksInCorrectOrder, List<int> userLinksInCorrectOrder)
        {
            var mergedLinkIdList = new List<int>();
            if (!allowUserSortPredefLinks)
            {
                mergedLinkIdList.AddRange(adminLinksInCorrectOrder);
                mergedLinkIdList.AddRange(userLinksInCorrectOrder);
            }
            else
            {
                //add the new admin links before custom links
                var toBeAddIds = adminLinksInCorrectOrder.Where(c => !userLinksInCorrectOrder.Contains(c)).ToList();

                if (toBeAddIds.Any())
                {
                    mergedLinkIdList.AddRange(toBeAddIds);
                }
                mergedLinkIdList.AddRange(userLinksInCorrectOrder);
            }
            return mergedLinkIdList;
        }
        /// <summary>
        /// Removes from the admin list any non-personal link the viewer has already ordered in
        /// another category of the same view. It reads those rows through its own context, and only
        /// ids present in allLinks can be excluded. For example, admin [1,2,3] with 2 placed
        /// elsewhere gives [1,3].
        /// </summary>
        private List<int> excludeAdminLinksInOtherUserExistingOrder(List<int> adminLinkIds, int viewerId, CategoryDto cat, PL_View view, List<PL_Link> allLinks)
        {
            try
            {
                using (var context = new MeldeviaContainer())
                {
                    // Exclude admin links already ordered in the same user's other categories
                    var linkOrderOtherUserTypeNotCustom = context.PL_LinkOrder.Where(lo => lo.PrincipalID == viewerId &&
                    lo.UserCategoryId != cat.Id && lo.ViewID == view.ViewID).ToList();
                    var otherDeletedLinks = new HashSet<int>();

                    foreach (var lco in linkOrderOtherUserTypeNotCustom)
                    {
                        if (!string.IsNullOrEmpty(lco.Order))
                        {
                            // Parsing here tolerates spaces and skips segments that are not
                            // integers.
                            foreach (int id in lco.Order.Split(',').Select(s => s.Trim())
                                       .Where(s => int.TryParse(s, out _))
                                       .Select(int.Parse))
                            {
                                if (allLinks.Any(c => c.LinkID == id && c.Type != PersonalLinkType.PersonalLink))
                                {
                                    otherDeletedLinks.Add(id);
                                }
                            }
                        }
                    }

                    return adminLinkIds.Except(otherDeletedLinks).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Finds the viewer's order rows whose category id is no longer among the view's categories
        /// and appends the viewer's personal links from them to the Uncategorized order. For
        /// example, a deleted category order "4,9" where only 9 is a personal link adds 9. The
        /// stale rows themselves are left in place.
        /// </summary>
        private void cleanupDeletedCategories(IUnitOfWork uow, int viewerId, PL_View view, int uncategorizedCategoryId, List<int> userCategoryIds)
        {
            var linkRepo = uow.GetRepository<PL_Link>();
            var linkOrderRepo = uow.GetRepository<PL_LinkOrder>();
            var categoryOrders = linkOrderRepo.Query()
                .Where(lo => lo.PrincipalID == viewerId && lo.ViewID == view.ViewID).ToList();

            // Compares category ids from the viewer's order rows against the ids loaded for the
            // view.
            var deletedCategoriesIds = categoryOrders.Select(lo => lo.UserCategoryId).Except(userCategoryIds).ToList();
            if (deletedCategoriesIds.Any())
            {
                // Order from deleted categories
                var orderFromDeletedCategories = categoryOrders.Where(lo => deletedCategoriesIds.Contains(lo.UserCategoryId)).ToList(); 
                var usersPersonalLinksIds = linkRepo.Query().Where(l => l.PrincipalID == viewerId && l.Type == PersonalLinkType.PersonalLink)
                  .Select(l => l.LinkID).ToList();

                var uncategorizedCategoryOrder = linkOrderRepo.Query()
                   .SingleOrDefault(lo => lo.PrincipalID == viewerId && lo.UserCategoryId == uncategorizedCategoryId);

                orderFromDeletedCategories.ForEach(lo =>
                {
                    var linksToBeAddToUncategorized = _linkCollectionUtility.GetLinkOrderList(lo.Order).Intersect(usersPersonalLinksIds)
                .ToArray();
                    // Each deleted category's personal links are added in turn to the same
                    // in-memory Uncategorized order, which is then updated once.
                    uncategorizedCategoryOrder.Order = _linkCollectionUtility.UpdateLinkOrderString(uncategorizedCategoryOrder.Order, LinkOrderOperation.Add, linksToBeAddToUncategorized);
                });
                linkOrderRepo.Update(uncategorizedCategoryOrder);
            }

        }
        /// <summary>
        /// Copies the link's fields and viewers into a DTO; CorporateCategoryID and UserCategoryID
        /// are left for callers to set.
        /// </summary>
        private LinkDto mapLinkToDto(PL_Link dblink)
        {
            return new LinkDto()
            {
                Id = dblink.LinkID,
                Name = dblink.Name,
                Type = dblink.Type,
                Url = dblink.Url,
                Description = dblink.Description,
                ImageUrl = dblink.ImageUrl,
                OpenInNewWindow = dblink.OpenInNewWindow,
                PrincipalID = dblink.PrincipalID,
                LinkViewers = dblink.PL_LinkViewer.Select(t => new PrincipalDto
                {
                    PrincipalID = t.PrincipalID,
                    DisplayName = t.Principal.DisplayName,
                    GroupId = t.Principal.GroupId,
                    LoginName = t.Principal.LoginName,
                    Type = t.Principal.Type
                }).ToList(),
                BackgroundColor = dblink.BackgroundColor,
                FontColor = dblink.FontColor,
                IconName = dblink.IconName,
                IsRound = dblink.IsRound,
                UseIcon = dblink.UseIcon,
                IsSystemLink = dblink.IsSystemLink
            };
        }

        /// <summary>
        /// Finds the view's default category by name, creating it when absent. SaveChanges runs at
        /// once so the new id can be used, and it also commits whatever the shared unit of work
        /// already had pending.
        /// </summary>
        private PL_UserCategory getOrAddDefaultCategory(IUnitOfWork uow, PL_View view)
        {
            var category = uow.GetRepository<PL_UserCategory>().Query()
                      .SingleOrDefault(uc => uc.Name == uncategorizedCategoryName && uc.ViewId == view.ViewID);
            if (category == null)
            {
                category = uow.GetRepository<PL_UserCategory>().Add(new PL_UserCategory { Name = uncategorizedCategoryName, ViewId = view.ViewID });
                uow.SaveChanges();
            }
            return category;
        }
        #endregion 
    }
}
