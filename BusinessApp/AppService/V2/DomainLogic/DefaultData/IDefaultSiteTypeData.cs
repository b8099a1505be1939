/*
 * Declares a contract pairing an AppType with an asynchronous operation that receives a
 * BA_SiteType.
 */
using BusinessApp.BLL.Util;
using BusinessApp.Model;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.DefaultData
{
    public interface IDefaultSiteTypeData
    {
        AppType AppliesTo { get; }
        Task ApplyToAsync(BA_SiteType siteType);
    }
}
