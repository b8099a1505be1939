// Stand-in for SharePoint Online CSOM (search configuration import and removal), kept in memory: the configuration
// XML (a SearchConfigurationSettings document) is kept at its owner, the web's or the tenant's "searchConfiguration".
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Search.Administration;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Search.Portability
{
    public class SearchConfigurationPortability : ClientObject
    {
        public SearchConfigurationPortability(ClientRuntimeContext context) : base(context, state => state)
        {
        }

        /// <summary>Imports the configuration at the owner (replacing what was imported there); the request fails for XML that is not a search configuration.</summary>
        public void ImportSearchConfiguration(SearchObjectOwner owner, string searchConfiguration)
        {
            Context.Enqueue(state =>
            {
                XDocument document;
                try
                {
                    document = XDocument.Parse(searchConfiguration);
                }
                catch (XmlException ex)
                {
                    throw new ServerException("The search configuration is not valid XML: " + ex.Message, "System.Xml.XmlException");
                }
                if (document.Root.Name.LocalName != "SearchConfigurationSettings")
                {
                    throw new ServerException("The search configuration is not valid.", "System.ArgumentException");
                }
                owner.Configuration(state, old => searchConfiguration);
                state.Changed = true;
            });
        }

        /// <summary>Removes the configuration imported at the owner.</summary>
        public void DeleteSearchConfiguration(SearchObjectOwner owner, string searchConfiguration)
        {
            Context.Enqueue(state =>
            {
                owner.Configuration(state, old => null);
                state.Changed = true;
            });
        }
    }
}
