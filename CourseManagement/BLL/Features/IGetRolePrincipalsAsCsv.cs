/*
 * Contract for running a GetRolePrincipalsAsCsv query and returning its Result.
 */
namespace CourseManagement.BLL.Features
{
    public interface IGetRolePrincipalsAsCsv
    {
        GetRolePrincipalsAsCsv.Result Get(GetRolePrincipalsAsCsv.Query query);
    }
}
