/*
 * Sends a webhook event, blocking or as a task.
 */
using System.Threading.Tasks;
using Briretro.BLL.WebHooks.Events;

namespace Briretro.BLL.Managers
{
    public interface IWebHooksInvoker
    {
        void Invoke(WebHookEvent webHookEvent);
        Task InvokeAsync(WebHookEvent webHookEvent);
    }
}
