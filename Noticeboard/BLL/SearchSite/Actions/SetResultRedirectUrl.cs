/*
 * Exposes the search result redirect URL as a JavaScript global on the pages of the search center
 * web. It does this by registering a ScriptLink user custom action whose script block declares the
 * variable. Do creates the action or updates the existing one with the same name, so repeated runs
 * keep a single action. Undo removes it.
 */
using Microsoft.SharePoint.Client;
using System.Linq;
using System.Web;
using Briretro.BLL.Factories;

namespace Noticeboard.BLL.SearchSite.Actions
{
    public class SetResultRedirectUrl : ISearchSiteInstallationAction
    {
        private const string CustomActionName = "Meldevia.NoticeboardItemResultRedirectUrl";
        private const string CustomActionLocation = "ScriptLink";
        private const string JavascriptVariableName = "briretro_noticeboard_display_item_path";

        private readonly ISharepointContextFactory _contextFactory;

        public SetResultRedirectUrl(ISharepointContextFactory contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public void Do(SearchSiteOptions options)
        {
            using (var context = _contextFactory.GetAppOnlyClientContext(options.searchCenterUrl))
            {
                // The collection must be loaded and fetched before the lookup below, which runs on
                // the client against the fetched items.
                context.Load(context.Web, s => s.UserCustomActions);
                context.ExecuteQueryRetry();

                var customAction = context.Web.UserCustomActions.FirstOrDefault(ca => ca.Name == CustomActionName);
                if (customAction == null)
                {
                    customAction = context.Web.UserCustomActions.Add();
                }

                customAction.Name = CustomActionName;
                customAction.Location = CustomActionLocation;
                // JavaScriptStringEncode escapes quotes and backslashes so the URL cannot end the
                // single-quoted literal early. For example, a value containing it's becomes it\'s.
                customAction.ScriptBlock = $"var {JavascriptVariableName} = '{HttpUtility.JavaScriptStringEncode(options.searchResultRedirectUrl)}';";

                customAction.Sequence = 55;
                customAction.Update();

                context.ExecuteQueryRetry();
            }
        }

        public void Undo(SearchSiteOptions options)
        {
            using (var context = _contextFactory.GetAppOnlyClientContext(options.searchCenterUrl))
            {
                context.Load(context.Web, s => s.UserCustomActions);
                context.ExecuteQueryRetry();

                // Only the first action with this name is removed, which matches the single action
                // that Do maintains.
                var customAction = context.Web.UserCustomActions.FirstOrDefault(ca => ca.Name == CustomActionName);
                if (customAction != null)
                {
                    customAction.DeleteObject();
                    context.ExecuteQueryRetry();
                }
            }
        }
    }
}
