/*
 * Gives three web part actions the same lookup of their target web part by each class's
 * WebpartTitle, through the shared FindWebpartDefinition.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;

namespace TemplateManager.BLL.Actions
{
    public partial class RemoveWebpartAction
    {
        private WebPartDefinition GetWebpartDefinition(ActionUtils actionUtils, File file)
        {
            // Null when no web part on the page has that title (ignoring case), so callers check
            // before use.
            return FindWebpartDefinition(actionUtils, file, WebpartTitle);
        }
    }

    public partial class MoveWebpartAction
    {
        private WebPartDefinition GetWebpartDefinition(ActionUtils actionUtils, File file)
        {
            return FindWebpartDefinition(actionUtils, file, WebpartTitle);
        }
    }

    public partial class SetViewFieldsOfListViewWebpartAction
    {
        private WebPartDefinition GetWebpartDefinition(ActionUtils actionUtils, File file)
        {
            return FindWebpartDefinition(actionUtils, file, WebpartTitle);
        }
    }
}
