/*
 * A web hook event carrying the pattern passed when a cache is cleared.
 */
namespace Briretro.BLL.WebHooks.Events
{
    public class CacheClearedEvent : WebHookEvent
    {
        public CacheClearedEvent(string pattern)
        {
            Pattern = pattern;
        }

        public string Pattern { get; }
    }
}
