/*
 * Declares the category operations for the link views: corporate categories on their own, admin
 * and user category lists for a view (by id or by loaded PL_View), add, update and delete of user
 * and corporate categories, and saving link and category order.
 */
using System;
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Contracts
{
    public interface ILinkCategoryManager
    {
        List<CategoryDto> GetCorporateCategories();
        List<CategoryDto> GetCategoriesForAdmin(Guid viewId);
        List<CategoryDto> GetCategoriesForAdmin(PL_View view);
        List<CategoryDto> GetCategoriesForUser(Guid viewId);
        List<CategoryDto> GetCategoriesForUser(PL_View view);
        CategoryDto GetUserCategory(int categoryId);
        CategoryDto AddUserCategory(Guid viewId, CategoryDto categoryToAdd);
        CategoryDto UpdateUserCategory(Guid viewId, CategoryDto categoryToUpdate);
        bool DeleteUserCategory(int categoryId);
        CategoryDto GetCorporateCategory(int categoryId);
        CategoryDto AddCorporateCategory(CategoryDto categoryToAdd);
        CategoryDto UpdateCorporateCategory(CategoryDto categoryToUpdate);
        bool DeleteCorporateCategory(int categoryId);
        /// <summary>
        /// The isAdmin flag chooses between the admin and the user side when the given order is
        /// stored.
        /// </summary>
        bool SetLinkAndCategoryOrder(Guid viewId, List<CategoryDto> categories, bool isAdmin);
    }
}
