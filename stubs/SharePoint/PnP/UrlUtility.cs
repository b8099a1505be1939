// Stand-in for the old PnP Sites Core (OfficeDevPnP.Core): AddWebpartAction imports the namespace
// OfficeDevPnP.Core.Utilities and calls nothing from it, so its UrlUtility stands here without members.
namespace OfficeDevPnP.Core.Utilities
{
    /// <summary>
    /// Unlike the library's UrlUtility, which has Combine and other helpers, this one has no
    /// members.
    /// </summary>
    public static class UrlUtility
    {
    }
}
