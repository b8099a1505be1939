using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using System;
using System.Xml.Serialization;

namespace TemplateManager.BLL.Actions
{
	[Serializable]
	public class AddImageRendition : SiteProvisioningAction
	{
		/// <summary>
		/// The scope of the image rendition
		/// </summary>		
		[XmlAttribute("scope")]
		public ActionScope Scope { get; set; }

		/// <summary>
		/// The name of the image rendition
		/// </summary>		
		[XmlAttribute("name")]
		public string Name { get; set; }

		/// <summary>
		/// The width of the image rendition
		/// </summary>		
		[XmlAttribute("width")]
		public string Width { get; set; }

		/// <summary>
		/// The height of the image rendition
		/// </summary>		
		[XmlAttribute("height")]
		public string Height { get; set; }

		/// <summary>
		/// Updates every rendition whose name matches, ignoring case. If none matches, a new
		/// rendition is appended. The whole list is then written back.
		/// </summary>
		protected override object Execute(ActionUtils actionUtils)
		{
			// Both values are parsed before any server call, so a non-numeric value throws
			// FormatException without touching the site.
			var width = int.Parse(Width);
			var height = int.Parse(Height);
			var renditions = SiteImageRenditions.GetRenditions(actionUtils.Context);
			// The renditions must be loaded before they can be enumerated.
			actionUtils.Context.ExecuteQueryRetry();

			var found = false;
			foreach (var rendition in renditions)
			{
				if (rendition.Name.Equals(this.Name, StringComparison.CurrentCultureIgnoreCase))
				{
					rendition.Width = width;
					rendition.Height = Int16.Parse(this.Height);
					found = true;
				}
			}

			if (!found)
			{
				var newRendition = new ImageRendition();
				newRendition.Name = Name;
				newRendition.Width = width;
				newRendition.Height = height;

				renditions.Add(newRendition);
			}

			SiteImageRenditions.SetRenditions(actionUtils.Context, renditions);
			actionUtils.Context.ExecuteQueryRetry();

			return renditions;
		}
	}
}
