/*
 * Writes list item field values on a file in the scoped web from a set of name/value properties. A
 * ContentTypeId property is handled first: GetContentTypeID resolves it to a content type on the
 * file's list, adding it from the web if needed, and that change is committed before SetProperties
 * writes every other property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Client.WebParts;

namespace TemplateManager.BLL.Actions
{
	[Serializable]
	public class SetPropertiesAction : SiteProvisioningAction
	{
		[XmlAttribute("src")]
		public string Src { get; set; }

		[XmlArray("Properties")]
		[XmlArrayItem("Property")]
		public TemplateManager.BLL.Actions.DeployFileAction.PropertyValue[] Properties { get; set; }

		protected override object Execute(ActionUtils actionUtils)
		{
			// With no properties, the file is never fetched and null is returned.
			if (Properties != null && Properties.Any())
			{
				var web = GetScopedWeb(actionUtils);
				var file = GetFile(actionUtils, web, Src);

				SetContentType(actionUtils, file);

				actionUtils.Context.ExecuteQueryRetry();

				SetProperties(actionUtils, web, file);

				actionUtils.Context.ExecuteQueryRetry();

				return file;
			}

			return null;
		}

		private void SetProperties(ActionUtils actionUtils, Web scopedWeb, File file)
		{
			// ContentTypeId is matched case-insensitively and skipped here because SetContentType
			// already set it. A property with a Translation takes its value from the culture
			// strategy instead of Value, and variables are replaced in both cases.
			Properties
				.Select(prop => new { prop, name = prop.Name })
				.Where(a => !a.name.Equals("ContentTypeId", StringComparison.CurrentCultureIgnoreCase))
				.Select(a => new
				{
					a,
					translatedValue = a.prop.Translation == null
						? a.prop.Value
						: actionUtils.SetValueForCultureStrategy.GetTranslationValue(scopedWeb, a.prop.Translation)
				})
				.Select(a => new { a, value = actionUtils.ReplaceVariables(a.translatedValue) })
				.Select(a => new { name = a.a.a.name, value = a.value })
				.ToList()
				.ForEach(p =>
				{
					file.ListItemAllFields[p.name] = p.value;
				});

			file.ListItemAllFields.Update();
		}

		private void SetContentType(ActionUtils actionUtils, File file)
		{
			var prop = Properties.FirstOrDefault(p => p.Name.Equals("ContentTypeId", StringComparison.CurrentCultureIgnoreCase));

			if (prop != null)
			{
				var contentTypeId = GetContentTypeID(actionUtils, file.ListItemAllFields.ParentList, prop.Value);
				file.ListItemAllFields["ContentTypeId"] = contentTypeId;
			}
			file.ListItemAllFields.Update();

		}

		private string GetContentTypeID(ActionUtils actionUtils, List list, string contentTypeId)
		{
			actionUtils.Context.Load(list,
				l => l.ContentTypesEnabled,
				l => l.ContentTypes);
			actionUtils.Context.Load(list.ParentWeb, w => w.AvailableContentTypes);
			actionUtils.Context.ExecuteQueryRetry();

			// A list's content type id extends the id of the site type it came from, so a prefix
			// match finds the list's copy. If nothing matches, an exact match among the web's
			// available types is added to the list; otherwise the given id is returned unchanged.
			var contentType = list.ContentTypes.FirstOrDefault(c => c.StringId.StartsWith(contentTypeId));
			if (contentType == null)
			{
				//add it
				var availableContentType = list.ParentWeb.AvailableContentTypes.FirstOrDefault(c => c.StringId.Equals(contentTypeId));
				if (availableContentType != null)
				{
					contentType = list.ContentTypes.AddExistingContentType(availableContentType);
					actionUtils.Context.Load(contentType, c => c.StringId);
					actionUtils.Context.ExecuteQueryRetry();

					return contentType.StringId;
				}
				else
				{
					return contentTypeId;
				}
			}
			else
			{
				return contentType.StringId;
			}

		}
	}
}
