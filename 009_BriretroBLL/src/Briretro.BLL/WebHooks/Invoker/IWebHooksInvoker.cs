using System.Threading.Tasks;
using Briretro.BLL.WebHooks.Events;

namespace Briretro.BLL.WebHooks.Invoker
{
    public interface IWebHooksInvoker
    {
        void Invoke(WebHookEvent webHookEvent);
        Task InvokeAsync(WebHookEvent webHookEvent);
    }
}
