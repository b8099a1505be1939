/*
 * Reads the URL list afresh on each call and posts the event to each URL in turn, awaiting one
 * before starting the next. Each failure, whether a connection error or a non-success status, is
 * caught per URL. One failing endpoint therefore does not stop delivery to the rest, and callers
 * get no exception from delivery.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.WebHooks.Events;
using Newtonsoft.Json;

namespace Briretro.BLL.WebHooks.Invoker
{
    /// <summary>
    /// Posts each event as JSON to the URLs of the app setting "WebHookUrls" (separated by ';'); a failed delivery is logged.
    /// </summary>
    public class WebHooksInvoker : IWebHooksInvoker
    {
        /// <summary>
        /// A single HttpClient shared by every instance and reused across calls.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;

        public WebHooksInvoker(IAppSettingsManager appSettingsManager, ILogger logger)
        {
            _appSettingsManager = appSettingsManager;
            _logger = logger;
        }

        public void Invoke(WebHookEvent webHookEvent)
        {
            // Blocks the calling thread until every URL has been tried. ConfigureAwait(false)
            // below keeps the continuations off the caller's context.
            InvokeAsync(webHookEvent).GetAwaiter().GetResult();
        }

        public async Task InvokeAsync(WebHookEvent webHookEvent)
        {
            // A missing setting gives no URLs. "a;;b" gives two URLs, because empty entries are
            // dropped.
            var urls = (_appSettingsManager.GetAppSetting("WebHookUrls") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var url in urls)
            {
                try
                {
                    // The JSON includes EventName alongside the event's own properties.
                    var content = new StringContent(JsonConvert.SerializeObject(webHookEvent), Encoding.UTF8, "application/json");
                    var response = await Client.PostAsync(url, content).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    _logger.Error($"Web hook {webHookEvent.GetType().Name} could not be delivered to '{url}'", ex);
                }
            }
        }
    }
}
