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
    /// Posts each event as JSON to the URLs of the app setting "WebHookUrls" (separated by ';').
    /// </summary>
    public class WebHooksInvoker : IWebHooksInvoker
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly IAppSettingsManager _appSettingsManager;

        public WebHooksInvoker(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public void Invoke(WebHookEvent webHookEvent)
        {
            InvokeAsync(webHookEvent).GetAwaiter().GetResult();
        }

        public async Task InvokeAsync(WebHookEvent webHookEvent)
        {
            var urls = (_appSettingsManager.GetAppSetting("WebHookUrls") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var url in urls)
            {
                var content = new StringContent(JsonConvert.SerializeObject(webHookEvent), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
