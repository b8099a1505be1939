namespace Noticeboard.BLL.V3.Features
{
    /// <summary>
    /// Reads Noticeboard items; AddNews takes it but calls none of its members.
    /// </summary>
    public class GetItems
    {
    }
}
