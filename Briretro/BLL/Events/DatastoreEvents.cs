/*
 * Webhook events raised around the creation of a datastore, each carrying its URL.
 */
using Briretro.BLL.WebHooks.Events;

namespace Briretro.BLL.Events
{
    public class DatastoreCreatingEvent : WebHookEvent
    {
        public string Url { get; set; }
    }

    public class DatastoreCreatedEvent : WebHookEvent
    {
        public string Url { get; set; }
    }
}
