/*
 * Reads and writes one category order string per view and principal through the unit of work.
 * Reads turn each row into a CategoryOrderDto and parse the string into OrderList with the link
 * collection utility, so both forms arrive together. Writes store only Order and save at once.
 * Update changes a row that must already exist, so a pair without a row goes through Create first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using PersonalLink.BLL.Managers.Contracts;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Implementation
{
    /// <summary>
    /// The order of a view's categories per principal, in the database.
    /// </summary>
    public class CategoryOrderManager : ICategoryOrderManager
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILinkCollectionUtility _linkCollectionUtility;

        public CategoryOrderManager(IUnitOfWork unitOfWork, ILinkCollectionUtility linkCollectionUtility)
        {
            _unitOfWork = unitOfWork;
            _linkCollectionUtility = linkCollectionUtility;
        }

        public CategoryOrderDto Get(Guid viewId, int principalId)
        {
            // SingleOrDefault gives null when the pair has no row and throws if more than one row
            // matches.
            return GetAll(x => x.ViewID == viewId && x.PrincipalID == principalId).SingleOrDefault();
        }

        public List<CategoryOrderDto> GetAllByViewId(Guid viewId)
        {
            return GetAll(x => x.ViewID == viewId);
        }

        public void Create(CategoryOrderDto categoryOrder)
        {
            _unitOfWork.GetRepository<PL_CategoryOrder>().Add(new PL_CategoryOrder
            {
                ViewID = categoryOrder.ViewID,
                PrincipalID = categoryOrder.PrincipalID,
                Order = categoryOrder.Order
            });
            _unitOfWork.SaveChanges();
        }

        public void Update(CategoryOrderDto categoryOrder)
        {
            // Only the Order string is written; OrderList on the dto is not read here.
            _unitOfWork.GetRepository<PL_CategoryOrder>().GetByKey(categoryOrder.ViewID, categoryOrder.PrincipalID).Order = categoryOrder.Order;
            _unitOfWork.SaveChanges();
        }

        private List<CategoryOrderDto> GetAll(Expression<Func<PL_CategoryOrder, bool>> filter)
        {
            // ToList ends the query before Select, so GetLinkOrderList runs on the loaded rows
            // rather than inside the query.
            return _unitOfWork.GetRepository<PL_CategoryOrder>().Query().Where(filter).ToList()
                .Select(x => new CategoryOrderDto
                {
                    ViewID = x.ViewID,
                    PrincipalID = x.PrincipalID,
                    Order = x.Order,
                    OrderList = _linkCollectionUtility.GetLinkOrderList(x.Order)
                })
                .ToList();
        }
    }
}
