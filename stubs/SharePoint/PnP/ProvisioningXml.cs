// Stand-in for PnP (PnP.Framework.Provisioning.Providers.Xml), kept in memory. The code imports the namespace
// but calls nothing in it yet; its types come with their callers.
namespace PnP.Framework.Provisioning.Providers.Xml
{
    /// <summary>Placeholder that keeps the namespace; no provisioning template provider is called yet.</summary>
    public static class XmlProvisioningStandIn
    {
    }
}
