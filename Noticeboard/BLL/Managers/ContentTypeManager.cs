/*
 * Reads every Noticeboard content type, active or not, as DTOs.
 */
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Noticeboard.BLL.Objects;

namespace Noticeboard.BLL.Managers
{
    /// <summary>
    /// The kinds of items a channel can hold (table NB_ContentType).
    /// </summary>
    public class ContentTypeManager
    {
        private readonly IUnitOfWork _unitOfWork;

        public ContentTypeManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<ContentTypeDto> GetContentTypes()
        {
            // ToList runs the query before returning, so callers get a finished list instead of a
            // query that depends on the unit of work.
            return _unitOfWork.GetRepository<NB_ContentType>().Query()
                .Select(x => new ContentTypeDto { Id = x.ContentTypeID, Name = x.Name, IsActive = x.IsActive })
                .ToList();
        }
    }
}
