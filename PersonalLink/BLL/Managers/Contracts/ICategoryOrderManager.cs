/*
 * Declares how a principal's category order for a view is read, listed for the whole view, created
 * and updated.
 */
using System;
using System.Collections.Generic;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Contracts
{
    public interface ICategoryOrderManager
    {
        CategoryOrderDto Get(Guid viewId, int principalId);
        List<CategoryOrderDto> GetAllByViewId(Guid viewId);
        void Create(CategoryOrderDto categoryOrder);
        void Update(CategoryOrderDto categoryOrder);
    }
}
