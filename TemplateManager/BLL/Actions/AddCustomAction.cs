using Microsoft.SharePoint.Client;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace TemplateManager.BLL.Actions
{
	[Serializable]
	public class AddCustomAction : SiteProvisioningAction
	{
		/// <summary>
		/// The scope of the user action; must be "Web" or "Site".
		/// </summary>
		[XmlAttribute("scope")]
		public ActionScope Scope { get; set; }

		/// <summary>
		/// The script source of the custom action.
		/// </summary>
		[XmlAttribute("scriptSrc")]
		public string ScriptSrc { get; set; }

		/// <summary>
		/// The path of an XML file relative to the "files/{scope}" folder of this provisioning solution.
		/// If the file exists and is not empty, its content will be used as the "CommandUIExtension".
		/// </summary>
		[XmlAttribute("nestedXmlSrc")]
		public string NestedXMLSrc { get; set; }

		/// <summary>
		/// The Name of the custom action.<br/>
		/// If a custom action with the same name already exists, it will be modified;<br/>
		/// Otherwise, a new custom action will be created.
		/// </summary>
		[XmlAttribute("name")]
		public string Name { get; set; }

		/// <summary>
		/// The index that represents the order in which this action is rendered in each group; smaller value comes first.
		/// </summary>
		[XmlAttribute("sequence")]
		public int Sequence { get; set; }

		/// <summary>
		/// The location of the custom action.
		/// e.g, <br/>
		/// "Microsoft.SharePoint.StandardMenu" for a menu action in the suite bar.<br/>
		/// "ScriptLink" for a JSLink.<br/>
		/// "CommandUI.Ribbon" for a custom action on the ribbon;
		/// </summary>
		[XmlAttribute("location")]
		public string Location { get; set; }

		[XmlAttribute("groupId")]
		public string GroupId { get; set; }

		[XmlAttribute("title")]
		public string Title { get; set; }

		[XmlAttribute("description")]
		public string Description { get; set; }

		/// <summary>
		/// The URL of the image.
		/// </summary>
		[XmlAttribute("imageUrl")]
		public string ImageUrl { get; set; }

		/// <summary>
		/// The ClientSideComponentId that represents this custom action
		/// </summary>
		[XmlAttribute("clientSideComponentId")]
		public string ClientSideComponentId { get; set; }

		/// <summary>
		/// The ClientSideComponentProperties as a JSON string.
		/// </summary>
		[XmlAttribute("clientSideComponentProperties")]
		public string ClientSideComponentProperties { get; set; }

		/// <summary>
		/// The user custom action registration type: None, List, ContentType, ProgId, FileType
		/// </summary>
		[XmlAttribute("registrationType")]
		public string RegistrationType { get; set; }

		/// <summary>
		/// Creates or updates a user custom action on the site collection or the web, matched by
		/// Name. Nothing reaches the server until ExecuteQueryRetry runs, and the updated action is
		/// returned.
		/// </summary>
		protected override object Execute(ActionUtils actionUtils)
		{
			// Only Web and Site are accepted. Any other scope throws before any file is read or
			// any server call is made.
			if (Scope != ActionScope.Web && Scope != ActionScope.Site)
			{
				throw new ArgumentException();
			}

			var commandUIExtension = string.Empty;

			// For scope Web and NestedXMLSrc "ribbon.xml", the file read is
			// TemplateRoot/files/Web/ribbon.xml. If the file is missing, the extension stays empty
			// and no error is raised.
			if (!string.IsNullOrWhiteSpace(NestedXMLSrc))
			{
				var path = Path.Combine(actionUtils.TemplateRoot, "files", Scope.ToString(), NestedXMLSrc);
				if (System.IO.File.Exists(path))
				{
					commandUIExtension = System.IO.File.ReadAllText(path);
				}
			}

			UserCustomActionCollection scopedCollection = null;
			if (Scope == ActionScope.Site)
			{
				scopedCollection = actionUtils.Context.Site.EnsureProperty(s => s.UserCustomActions);
			}
			else
			{
				scopedCollection = actionUtils.Web.EnsureProperty(w => w.UserCustomActions);
			}
			// Names are compared exactly and case-sensitively. When no action has this name, a new
			// one is added to the scoped collection.
			var existingAction = scopedCollection.FirstOrDefault(ca => ca.Name == Name);
			if (existingAction == null)
			{
				existingAction = scopedCollection.Add();
			}

			// An empty or missing extension file leaves any CommandUIExtension already on a reused
			// action unchanged.
			if (!string.IsNullOrEmpty(commandUIExtension))
			{
				existingAction.CommandUIExtension = commandUIExtension;
			}
			// These values are always assigned, so an omitted attribute clears the matching value
			// on an existing action.
			existingAction.ScriptSrc = ScriptSrc;
			existingAction.Location = Location;
			existingAction.Group = GroupId;
			existingAction.Title = Title;
			existingAction.Description = Description;
			existingAction.ImageUrl = ImageUrl;
			existingAction.Name = Name;
			existingAction.Sequence = Sequence;

			if (!string.IsNullOrEmpty(ClientSideComponentId))
			{
				// The new Guid call throws FormatException unless the value is a GUID string.
				existingAction.ClientSideComponentId = new Guid(ClientSideComponentId);
			}

			if (!string.IsNullOrEmpty(ClientSideComponentProperties))
			{
				existingAction.ClientSideComponentProperties = actionUtils.ReplaceVariables(ClientSideComponentProperties);
			}

			if (!string.IsNullOrEmpty(RegistrationType))
			{
				// Enum.Parse is case-sensitive. It throws ArgumentException for any name that is
				// not a UserCustomActionRegistrationType member.
				existingAction.RegistrationType =
						(UserCustomActionRegistrationType)Enum.Parse(typeof(UserCustomActionRegistrationType), RegistrationType);
			}

			existingAction.Update();
			actionUtils.Context.ExecuteQueryRetry();

			return existingAction;
		}
	}
}
