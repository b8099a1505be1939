// Stand-in for SharePoint Online CSOM (search settings export and import), kept in memory: an imported search
// configuration (the XML of an exported one) is kept in the state's "searchConfigurations", by owner.
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Search.Administration;

namespace Microsoft.SharePoint.Client.Search.Portability
{
    public class SearchConfigurationPortability : ClientObject
    {
        public SearchConfigurationPortability(ClientRuntimeContext context) : base(context, state => null)
        {
        }

        /// <summary>Imports the configuration at the next ExecuteQuery; the request fails when it is not XML.</summary>
        public void ImportSearchConfiguration(SearchObjectOwner owner, string searchConfiguration)
        {
            Context.Enqueue(state =>
            {
                try
                {
                    XDocument.Parse(searchConfiguration);
                }
                catch (System.Xml.XmlException e)
                {
                    throw new ServerException(e.Message, "System.Xml.XmlException");
                }
                state.SearchConfigurations[owner.Key] = searchConfiguration;
                state.Changed = true;
            });
        }

        /// <summary>Removes the configuration imported at the owner, at the next ExecuteQuery.</summary>
        public void DeleteSearchConfiguration(SearchObjectOwner owner, string searchConfiguration)
        {
            Context.Enqueue(state =>
            {
                state.SearchConfigurations.Remove(owner.Key);
                state.Changed = true;
            });
        }
    }
}
