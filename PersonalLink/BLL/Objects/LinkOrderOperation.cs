/*
 * Tells UpdateLinkOrderString whether to append ids or remove them.
 */
namespace PersonalLink.BLL.Objects
{
    public enum LinkOrderOperation
    {
        Add,
        Delete
    }
}
