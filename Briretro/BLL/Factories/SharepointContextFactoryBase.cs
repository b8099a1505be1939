using Briretro.BLL.Managers;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    public abstract class SharepointContextFactoryBase
    {
        protected SharepointContextFactoryBase(IAppSettingsManager appSettingsManager, ILogger logger)
        {
        }

        /// <summary>
        /// Search runs as the current user of the given factory.
        /// </summary>
        public ClientContext GetSearchUserClientContext(ISharepointContextFactory factory, string url)
        {
            // Whatever rules the given factory's GetClientContext(url) keeps, such as needing a
            // cached user context or throwing NotSupportedException, apply here unchanged.
            return factory.GetClientContext(url);
        }
    }
}
