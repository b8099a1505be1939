/*
 * Three provisioning actions that change web parts on a file in the scoped web, using the file's
 * shared-scope limited web part manager. RemoveAllWebpartsAction deletes every loaded web part,
 * and RemoveWebpartAction deletes the part returned by GetWebpartDefinition. MoveWebpartAction
 * sets that part's chrome type and moves it to a zone and order. Each queues its changes on the
 * client context and sends them with ExecuteQueryRetry, and the single-part actions send nothing
 * when no part is returned.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;

namespace TemplateManager.BLL.Actions
{
	[Serializable]
	public class RemoveAllWebpartsAction : SiteProvisioningAction
	{
		[XmlAttribute("src")]
		public string Src { get; set; }

		protected override object Execute(ActionUtils actionUtils)
		{
			var web = GetScopedWeb(actionUtils);
			var file = GetFile(actionUtils, web, Src);

			DeleteAllWebparts(actionUtils, file);

			actionUtils.Context.ExecuteQueryRetry();

			return null;
		}

		private static void DeleteAllWebparts(ActionUtils actionUtils, File file)
		{
			var mgr = file.GetLimitedWebPartManager(Microsoft.SharePoint.Client.WebParts.PersonalizationScope.Shared);
			actionUtils.Context.Load(mgr.WebParts);
			actionUtils.Context.ExecuteQueryRetry();

			// Deletions are only queued here, and the ExecuteQueryRetry in Execute sends them, so
			// that call must stay after this one.
			mgr.WebParts.ToList().ForEach(w => w.DeleteWebPart());
		}
	}

	[Serializable]
	public partial class RemoveWebpartAction : SiteProvisioningAction
	{
		[XmlAttribute("src")]
		public string Src { get; set; }

		[XmlAttribute("webpartTitle")]
		public string WebpartTitle { get; set; }

		[XmlArray("Properties")]
		[XmlArrayItem("Property")]
		public DeployFileAction.PropertyValue[] Properties { get; set; }

		protected override object Execute(ActionUtils actionUtils)
		{
			var web = GetScopedWeb(actionUtils);
			var file = GetFile(actionUtils, web, Src);
			var webpart = GetWebpartDefinition(actionUtils, file);

			if (webpart != null)
			{
				webpart.DeleteWebPart();
				actionUtils.Context.ExecuteQueryRetry();
			}

			return null;
		}
	}
	[Serializable]
	public partial class MoveWebpartAction : SiteProvisioningAction
	{
		[XmlAttribute("src")]
		public string Src { get; set; }

		[XmlAttribute("webpartTitle")]
		public string WebpartTitle { get; set; }

		[XmlAttribute("ZoneId")]
		public string ZoneId { get; set; }

		[XmlAttribute("PartOrder")]
		public int PartOrder { get; set; }

		[XmlAttribute("ChromeType")]
		public PartChromeType ChromeType { get; set; }

		[XmlArray("Properties")]
		[XmlArrayItem("Property")]
		public DeployFileAction.PropertyValue[] Properties { get; set; }


		protected override object Execute(ActionUtils actionUtils)
		{
			var web = GetScopedWeb(actionUtils);
			// Trims any trailing slash from the web's server-relative URL and joins it to the
			// resolved Src, so "/sites/a/" and "Pages/home.aspx" give "/sites/a/Pages/home.aspx".
			var relativeFilePath = web.EnsureProperty(w => w.ServerRelativeUrl).TrimEnd('/') + "/" + actionUtils.ReplaceVariables(Src);
			var file = web.GetFileByServerRelativeUrl(relativeFilePath);
			actionUtils.Context.ExecuteQueryRetry();

			var webpart = GetWebpartDefinition(actionUtils, file);
			if (webpart != null)
			{
				// The property bag is loaded first so the ChromeType entry can be written into it,
				// and then the move and the save go out in one query.
				LoadWebpartProperties(actionUtils, webpart);
				webpart.WebPart.Properties["ChromeType"] = ChromeType;
				webpart.MoveWebPartTo(ZoneId, PartOrder);
				webpart.SaveWebPartChanges();
				actionUtils.Context.ExecuteQueryRetry();
			}

			return null;
		}

		private static void LoadWebpartProperties(ActionUtils actionUtils, WebPartDefinition webpart)
		{
			webpart.WebPart.EnsureProperties(wp => wp.Properties);
		}
	}
}
