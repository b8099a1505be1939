/*
 * Adds a site field, found by its GUID, to a web content type and can mark that link required or
 * hidden. Execute resolves variables in both ids and calls AddFieldToContentTypeById. That method
 * loads the content type and its field links, looks the field up among the web's available fields,
 * and passes both to AddFieldToContentType.
 */
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
	[Serializable]
	public class AddFieldToContentTypeAction : SiteProvisioningAction
	{
		[XmlAttribute("fieldId")]
		public string FieldId { get; set; }

		[XmlAttribute("contentTypeId")]
		public string ContentTypeId { get; set; }

		protected override object Execute(ActionUtils actionUtils)
		{
			// Any exception is caught and discarded, such as a malformed GUID or an unknown
			// content type, so the action returns null whether or not the link was added.
			try
			{
				var contentTypeId = actionUtils.ReplaceVariables(ContentTypeId);
				var fieldId = actionUtils.ReplaceVariables(FieldId);

				AddFieldToContentTypeById(actionUtils.Web, contentTypeId, fieldId);

			}
			catch (Exception)
			{
			}

			return null;
		}

		public static void AddFieldToContentTypeById(Web web, string contentTypeID, string fieldID, bool required = false, bool hidden = false)
		{
			var contentType = web.ContentTypes.GetById(contentTypeID);
			web.Context.Load(contentType);
			web.Context.Load(contentType.FieldLinks);
			web.Context.ExecuteQueryRetry();

			var field = web.AvailableFields.GetById(new Guid(fieldID));

			AddFieldToContentType(web, contentType, field, required, hidden);
		}

		public static void AddFieldToContentType(Web web, ContentType contentType, Field field, bool required = false, bool hidden = false)
		{
			var link = new FieldLinkCreationInformation();
			link.Field = field;
			contentType.FieldLinks.Add(link);
			contentType.Update(true);
			web.Context.ExecuteQueryRetry();

			web.Context.Load(field);
			web.Context.ExecuteQueryRetry();

			// The extra round trip runs only when a flag is set, and it relies on field.Id having
			// been loaded just above.
			if (required || hidden)
			{
				var contentTypeFieldLink = contentType.FieldLinks.GetById(field.Id);
				contentTypeFieldLink.Required = required;
				contentTypeFieldLink.Hidden = hidden;
				contentType.Update(true);
				web.Context.ExecuteQueryRetry();
			}
		}
	}
}
