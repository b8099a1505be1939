/*
 * Webhook event for an installation at a URL; the version is kept as a string, null when none is
 * given.
 */
using System;
using Briretro.BLL.WebHooks.Events;

namespace Briretro.BLL.Events
{
    public class MeldeviaInstalledEvent : WebHookEvent
    {
        public MeldeviaInstalledEvent(string url, Version version)
        {
            Url = url;
            Version = version?.ToString();
        }

        public string Url { get; }
        public string Version { get; }
    }
}
