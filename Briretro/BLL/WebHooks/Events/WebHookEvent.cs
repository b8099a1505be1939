/*
 * Base of web hook events; EventName is the concrete class's name.
 */
namespace Briretro.BLL.WebHooks.Events
{
    public abstract class WebHookEvent
    {
        public string EventName => GetType().Name;
    }
}
