/*
 * Integration tests for personal link views: corporate categories and links, user categories, and
 * the admin and per-user orders of links and categories. Each test signs in as one user, builds a
 * fresh view with NewView, and sets orders through SetLinkAndCategoryOrder with the admin flag on
 * or off. It then compares the layouts from GetCategoriesForAdmin and GetCategoriesForUser,
 * flattened by Names. What a user sees depends on per-link viewer rows, group membership rows
 * written by NewGroup, and per-user denial rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using PersonalLink.BLL.Managers.Contracts;
using PersonalLink.BLL.Objects;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Shares the Site collection and its fixture with the noticeboard and profile image tests.
    /// </summary>
    [Collection("Site")]
    public class PersonalLinkTests
    {
        public PersonalLinkTests(SiteFixture site)
        {
        }

        /// <summary>
        /// Opens a request with a bearer token for adele, checks that the token validates, and
        /// hands back the principal it resolves to. The caller owns the request and must dispose it
        /// to end the sign-in.
        /// </summary>
        private static SignedInRequest SignIn(out PrincipalDto user)
        {
            var request = new SignedInRequest("https://meldevia.sharepoint.localhost/", "Authorization: Bearer " + SignedInRequest.Token("adele@meldevia.onmicrosoft.com"));
            Assert.True(Ioc.Resolve<ISharepointContextFactory>().ValidateToken());
            user = Ioc.Resolve<IPrincipalManager>().GetCurrentPrincipal();
            return request;
        }

        /// <summary>
        /// Creates a group principal with a unique login name and writes its membership rows
        /// directly into PrincipalGrouping. With no members the group matches nobody, which hides
        /// any link restricted to it.
        /// </summary>
        private static PrincipalDto NewGroup(params PrincipalDto[] members)
        {
            var group = Ioc.Resolve<IPrincipalManager>().EnsurePrincipal(new PrincipalDto { LoginName = "c:0t.c|tenant|" + Guid.NewGuid(), Type = PrincipalType.Group });
            foreach (var member in members)
            {
                Ioc.Resolve<IUnitOfWork>().SqlCommand("INSERT INTO PrincipalGrouping (Groups_PrincipalID, Members_PrincipalID) VALUES (@p0, @p1)", group.PrincipalID, member.PrincipalID);
            }
            return group;
        }

        /// <summary>A new view and corporate links in two new corporate categories (in turn), each seen only by its viewer (null: everyone).</summary>
        private static List<PL_Link> NewView(Guid viewId, bool allowUserSort, bool allowUserDelete, params PrincipalDto[] viewers)
        {
            var categories = new[] { "A", "B" }.Select(x => Ioc.Resolve<ILinkCategoryManager>().AddCorporateCategory(new CategoryDto { Name = x + viewId })).ToArray();
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                unitOfWork.GetRepository<PL_View>().Add(new PL_View { ViewID = viewId, AllowPersonalLinks = true, AllowUserSortPredefLinks = allowUserSort, AllowUserDeletePredefLinks = allowUserDelete });
                // Link i goes into category i % 2, so links 0, 2 and 4 land in A and 1, 3 and 5 in
                // B, and each link's name carries its index. The list is built before SaveChanges,
                // so all links are saved together and come back with their ids.
                var links = viewers.Select((viewer, i) =>
                {
                    var link = unitOfWork.GetRepository<PL_Link>().Add(new PL_Link { CategoryID = categories[i % 2].Id, Name = "Link " + i, Type = PersonalLinkType.CorporateLink, Url = "https://example.localhost/" + i });
                    if (viewer != null)
                    {
                        link.PL_LinkViewer.Add(new PL_LinkViewer { PrincipalID = viewer.PrincipalID });
                    }
                    return link;
                }).ToList();
                unitOfWork.SaveChanges();
                return links;
            }
        }

        /// <summary>
        /// Builds one order entry: the category id plus its links in the wanted order, identified
        /// only by LinkID.
        /// </summary>
        private static CategoryDto Category(int id, params PL_Link[] links)
        {
            return new CategoryDto { Id = id, Links = links.Select(x => new LinkDto { Id = x.LinkID }).ToList() };
        }

        /// <summary>
        /// Flattens each category to its name followed by its link names in returned order, so
        /// whole layouts can be compared as nested arrays.
        /// </summary>
        private static string[][] Names(List<CategoryDto> categories)
        {
            return categories.Select(x => new[] { x.Name }.Concat(x.Links.Select(l => l.Name)).ToArray()).ToArray();
        }

        [Fact]
        public void Categories_and_link_orders_of_a_view_for_admin_and_user()
        {
            using (SignIn(out var adele))
            {
                var viewId = Guid.NewGuid();
                var others = NewGroup();
                // Links 0 and 2 go to category A and links 1 and 3 to B. Link 2 is seen only by an
                // empty group, so it is hidden from adele.
                var links = NewView(viewId, true, false, null, null, others, null);
                var corporate = Ioc.Resolve<ILinkCategoryManager>().GetCorporateCategories().Single(x => x.Id == links[2].CategoryID);
                Assert.Equal(new[] { "Link 0", "Link 2" }, corporate.Links.Select(x => x.Name).OrderBy(x => x));
                Assert.Equal(others.PrincipalID, corporate.Links.Single(x => x.Id == links[2].LinkID).LinkViewers.Single().PrincipalID);
                var mine = Ioc.Resolve<ILinkCategoryManager>().AddUserCategory(viewId, new CategoryDto { Name = "Mine" });

                // Before any order is set, the admin view shows only the empty Uncategorized
                // category and the user category, so corporate links appear in a view only once
                // they are ordered into it.
                var admin = Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForAdmin(viewId);
                Assert.Equal(new[] { new[] { "Uncategorized" }, new[] { "Mine" } }, Names(admin));
                // The admin order (flag true) puts links 2 and 1 under Mine and 0 and 3 under
                // Uncategorized. The admin sees all four, while the user list drops link 2.
                Assert.True(Ioc.Resolve<ILinkCategoryManager>().SetLinkAndCategoryOrder(viewId,
                    new List<CategoryDto> { Category(mine.Id, links[2], links[1]), Category(admin[0].Id, links[0], links[3]) }, true));

                Assert.Equal(new[] { new[] { "Uncategorized", "Link 0", "Link 3" }, new[] { "Mine", "Link 2", "Link 1" } },
                    Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForAdmin(viewId)));
                Assert.Equal(new[] { new[] { "Uncategorized", "Link 0", "Link 3" }, new[] { "Mine", "Link 1" } },
                    Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForUser(viewId)));

                // The user order (flag false) swaps the categories and links 0 and 3, so the user
                // now sees Uncategorized first with Link 3 and then Link 0.
                Assert.True(Ioc.Resolve<ILinkCategoryManager>().SetLinkAndCategoryOrder(viewId,
                    new List<CategoryDto> { Category(admin[0].Id, links[3], links[0]), Category(mine.Id, links[1]) }, false));
                Assert.Equal(new[] { new[] { "Uncategorized", "Link 3", "Link 0" }, new[] { "Mine", "Link 1" } },
                    Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForUser(viewId)));
                // Category orders are kept per principal as comma-joined ids. Adele's order is
                // read back under her id, and the admin order under principal 1.
                Assert.Equal(admin[0].Id + "," + mine.Id, Ioc.Resolve<ICategoryOrderManager>().Get(viewId, adele.PrincipalID).Order);
                Assert.Equal(mine.Id + "," + admin[0].Id, Ioc.Resolve<ICategoryOrderManager>().Get(viewId, 1).Order);

                // Deleting category A removes links 0 and 2 from the view. Four link order rows
                // are expected to remain: two holding only link 1's id and two only link 3's id,
                // so the deleted links are gone from both the admin and the user orders.
                Assert.True(Ioc.Resolve<ILinkCategoryManager>().DeleteCorporateCategory(links[0].CategoryID.Value));
                using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
                {
                    var orders = unitOfWork.GetRepository<PL_LinkOrder>().Query().Where(x => x.ViewID == viewId).Select(x => x.Order).ToList();
                    Assert.Equal(new[] { links[1].LinkID, links[1].LinkID, links[3].LinkID, links[3].LinkID }.Select(x => x.ToString()).OrderBy(x => x), orders.OrderBy(x => x));
                }
                Assert.Equal(new[] { new[] { "Uncategorized", "Link 3" }, new[] { "Mine", "Link 1" } }, Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForUser(viewId)));

                Ioc.Resolve<ILinkCategoryManager>().UpdateUserCategory(viewId, new CategoryDto { Id = mine.Id, Name = "Own" });
                Assert.Equal("Own", Ioc.Resolve<ILinkCategoryManager>().GetUserCategory(mine.Id).Name);
                // After its user category is deleted, the Link 1 it held is not shown to the user
                // under Uncategorized either.
                Assert.True(Ioc.Resolve<ILinkCategoryManager>().DeleteUserCategory(mine.Id));
                Assert.Equal(new[] { new[] { "Uncategorized", "Link 3" } }, Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForUser(viewId)));
            }
        }
        [Fact]
        public void The_user_order_follows_the_admin_order_unless_the_view_lets_users_sort()
        {
            using (SignIn(out var adele))
            {
                // Runs the same steps with user sorting off and then on, so the two outcomes can
                // be compared.
                foreach (var allowUserSort in new[] { false, true })
                {
                    var viewId = Guid.NewGuid();
                    var links = NewView(viewId, allowUserSort, false, null, null, null, null);
                    var mine = Ioc.Resolve<ILinkCategoryManager>().AddUserCategory(viewId, new CategoryDto { Name = "Mine" });
                    var uncategorized = Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForAdmin(viewId)[0];
                    // The admin orders 0, 1, 2; the user then reorders to 1, 0 and moves link 2 to
                    // Mine; the admin then adds link 3 to make 0, 1, 2, 3.
                    Ioc.Resolve<ILinkCategoryManager>().SetLinkAndCategoryOrder(viewId, new List<CategoryDto> { Category(uncategorized.Id, links[0], links[1], links[2]) }, true);
                    Ioc.Resolve<ILinkCategoryManager>().SetLinkAndCategoryOrder(viewId, new List<CategoryDto> { Category(uncategorized.Id, links[1], links[0]), Category(mine.Id, links[2]) }, false);
                    Ioc.Resolve<ILinkCategoryManager>().SetLinkAndCategoryOrder(viewId, new List<CategoryDto> { Category(uncategorized.Id, links[0], links[1], links[2], links[3]) }, true);

                    // With user sorting on, the user's own order 1, 0 is kept and link 3, which is
                    // absent from it, goes first. With it off, the admin order is used without
                    // link 2. Link 2 stays in Mine in both cases.
                    var expected = allowUserSort ? new[] { "Uncategorized", "Link 3", "Link 1", "Link 0" } : new[] { "Uncategorized", "Link 0", "Link 1", "Link 3" };
                    Assert.Equal(new[] { expected, new[] { "Mine", "Link 2" } }, Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForUser(viewId)));
                }
            }
        }

        [Fact]
        public void Links_denied_by_the_user_or_seen_only_by_others_are_left_out_for_the_user()
        {
            using (SignIn(out var adele))
            {
                var viewId = Guid.NewGuid();
                // Viewers by index: 0 everyone, 1 a group containing adele, 2 an empty group, 3
                // adele, 4 principal 1 (only its id is used), 5 everyone. The view lets users
                // delete predefined links.
                var links = NewView(viewId, false, true, null, NewGroup(adele), NewGroup(), adele, new PrincipalDto { PrincipalID = 1 }, null);
                var uncategorized = Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForAdmin(viewId)[0];
                Ioc.Resolve<ILinkCategoryManager>().SetLinkAndCategoryOrder(viewId, new List<CategoryDto> { Category(uncategorized.Id, links.ToArray()) }, true);
                using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
                {
                    // Adele hides link 5 for herself in this view.
                    unitOfWork.GetRepository<PL_ViewLinkDenied>().Add(new PL_ViewLinkDenied { PrincipalID = adele.PrincipalID, ViewID = viewId, LinkID = links[5].LinkID });
                    unitOfWork.SaveChanges();
                }

                // Adele sees links 0, 1, 3 and 4. Link 2's group has no members and link 5 is
                // denied, while link 4, restricted to principal 1, is still shown to her.
                Assert.Equal(new[] { "Uncategorized", "Link 0", "Link 1", "Link 3", "Link 4" }, Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForUser(viewId))[0]);
                // The admin list holds the category name plus all six links, with neither viewer
                // rows nor denials filtering it.
                Assert.Equal(7, Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForAdmin(viewId))[0].Length);
                using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
                {
                    // With user deletion turned off on the view, the denial row no longer hides
                    // link 5.
                    unitOfWork.GetRepository<PL_View>().GetByKey(viewId).AllowUserDeletePredefLinks = false;
                    unitOfWork.SaveChanges();
                }
                Assert.Contains("Link 5", Names(Ioc.Resolve<ILinkCategoryManager>().GetCategoriesForUser(viewId))[0]);
            }
        }
    }
}
