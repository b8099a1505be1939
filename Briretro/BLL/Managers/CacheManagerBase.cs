/*
 * Caches values per tenant at two levels: a static MemoryCache shared by every instance in the
 * process, and a second level that a subclass stores through the abstract members. ExecuteCached
 * checks the first level, then the second, and only then runs the function, filling each level
 * whose duration is above zero on the way back. First-level keys are prefixed with the tenant id
 * from the current claims principal, so tenants do not see each other's entries. AddOrUpdate drops
 * the first-level copy before writing the second level, so a changed value is not hidden by an
 * older in-memory one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Claims;
using System.Threading.Tasks;
using Briretro.BLL.Context;
using Briretro.BLL.IoC;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Two-level cache: a first level in the memory of this process, per tenant, and the second level of the implementation.
    /// </summary>
    public abstract class CacheManagerBase : ICacheManager
    {
        /// <summary>
        /// Static, so entries outlive each manager instance and are shared by all requests of the
        /// process; tenant separation rests only on FirstLevelKey.
        /// </summary>
        private static readonly MemoryCache FirstLevel = new MemoryCache("MeldeviaFirstLevel");

        protected readonly IContextData _contextInfo;
        protected readonly IAppSettingsManager _appSettingsManager;
        protected readonly ILogger _logger;
        protected readonly Lazy<IWebHooksInvoker> _webHooksInvoker = Ioc.ResolveLazy<IWebHooksInvoker>();

        protected CacheManagerBase(IContextData contextInfo, IAppSettingsManager appSettingsManager, ILogger logger)
        {
            _contextInfo = contextInfo;
            _appSettingsManager = appSettingsManager;
            _logger = logger;
        }

        internal abstract void AddOrUpdateImplementation(string key, DAL.EF.DAL.Cache cacheItem, TimeSpan cacheDuration);
        public abstract DAL.EF.DAL.Cache Get(string key);
        public abstract Task<DAL.EF.DAL.Cache> GetAsync(string key);
        public abstract IEnumerable<string> GetAllKeys(string pattern);
        public abstract void Remove(string key);
        public abstract void RemoveAll(string pattern);
        public abstract int GetCacheCount();

        public void RemoveAll()
        {
            RemoveAll(string.Empty);
        }

        public void AddOrUpdate(string key, object value, TimeSpan cacheDuration)
        {
            // Without this, a first-level copy would keep returning the old value until it
            // expires.
            RemoveFromFirstLevel(key);
            AddOrUpdateImplementation(key, new DAL.EF.DAL.Cache(key, value), cacheDuration);
        }

        public T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan cacheDuration, params string[] cacheMapFormat)
        {
            // The parts become one key, e.g. ("news", "42") gives "news:42", and the same duration
            // serves both levels.
            return ExecuteCached(func, cacheDuration, cacheDuration, string.Join(":", cacheMapFormat));
        }

        public T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan firstLevelDuration, CacheDuration.CacheTimeSpan secondLevelDuration, string key)
        {
            if (TenantId == null)
            {
                // A request without a token has no tenant to cache for: the value is computed.
                return func();
            }
            // A stored value of another type, or none, fails the pattern and falls through to the
            // second level.
            if (FirstLevel.Get(FirstLevelKey(key)) is T firstLevelValue)
            {
                return firstLevelValue;
            }
            // A second-level duration of zero skips both the lookup and the store below.
            var cached = secondLevelDuration.TimeSpan > TimeSpan.Zero ? Get(key) : null;
            // A second-level hit is deserialized into T; otherwise the function runs.
            var value = cached != null ? cached.DeserializeValue<T>() : func();
            // Null results are not stored at either level, so the function runs again on the next
            // call.
            if (cached == null && value != null && secondLevelDuration.TimeSpan > TimeSpan.Zero)
            {
                // This also removes the first-level key, which the next step sets again.
                AddOrUpdate(key, value, secondLevelDuration.TimeSpan);
            }
            if (value != null && firstLevelDuration.TimeSpan > TimeSpan.Zero)
            {
                FirstLevel.Set(FirstLevelKey(key), value, DateTimeOffset.UtcNow.Add(firstLevelDuration.TimeSpan));
            }
            return value;
        }

        protected void RemoveFromFirstLevel(string key)
        {
            FirstLevel.Remove(FirstLevelKey(key));
        }

        protected void RemoveAllFromFirstLevel(string pattern)
        {
            // Only a trailing '*' is stripped, e.g. "news:*" with tenant "t1" gives the prefix
            // "t1:news:"; an empty pattern clears all of the tenant's entries.
            var prefix = FirstLevelKey(pattern.TrimEnd('*'));
            // The keys are collected into a list before any removal.
            foreach (var key in FirstLevel.Select(x => x.Key).Where(x => x.StartsWith(prefix)).ToList())
            {
                FirstLevel.Remove(key);
            }
        }

        private static string TenantId => ClaimsPrincipal.Current?.FindFirst("http://schemas.microsoft.com/identity/claims/tenantid")?.Value;

        private static string FirstLevelKey(string key)
        {
            // With no tenant the key becomes ":" plus the key, as in AddOrUpdate called without a
            // token.
            return TenantId + ":" + key;
        }
    }
}
