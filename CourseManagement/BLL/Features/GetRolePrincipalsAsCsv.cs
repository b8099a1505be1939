namespace CourseManagement.BLL.Features
{
    /// <summary>
    /// The query and result that IGetRolePrincipalsAsCsv names; nothing in this repository implements or calls it.
    /// </summary>
    public class GetRolePrincipalsAsCsv
    {
        public class Query
        {
        }

        public class Result
        {
        }
    }
}
