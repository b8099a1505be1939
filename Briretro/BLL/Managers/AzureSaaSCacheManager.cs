/*
 * Redis-backed cache that isolates tenants by the tenant-id claim of the current principal. One
 * ConnectionMultiplexer per tenant is created lazily and shared across instances through a locked
 * static dictionary. Each key gets the configured suffix and then a "tenantId:" prefix before it
 * is read, written or deleted. Writes store the item's serialized form fire-and-forget. Async
 * reads rebuild the item with BinaryFormatter. Removals clear the first-level cache of the base
 * class before touching Redis. RemoveAll also raises a cache-cleared web hook and rewrites the
 * translations timestamp entry. CacheDuration supplies the named expiry spans used for writes.
 */
using Briretro.BLL.Context;
using Briretro.BLL.Objects;
using Briretro.BLL.WebHooks.Events;
using Briretro.BLL.WebHooks.Invoker;
using Briretro.DAL.EF.DAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Caching;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The settings read in the constructor must be in place before the first GetConnection call,
    /// because the connection options are built from them.
    /// </summary>
    public class AzureSaaSCacheManager : CacheManagerBase
    {
        #region Properties

        private string _endpointUrl;
        private string _password;
        private string _keySuffix;
        private string _databaseId;
        private string _azureCacheTlsProtocol;
        private IDatabase _azureCache;

        /// <summary>
        /// Static, so every cache manager instance in the process shares it. Entries are added
        /// under a lock on the dictionary itself and are never removed here.
        /// </summary>
        private static Dictionary<string, ConnectionMultiplexer> tenantConnections = new Dictionary<string, ConnectionMultiplexer>();

        /// <summary>
        /// Reads the tenantid claim of ClaimsPrincipal.Current. It yields an empty string when
        /// there is no principal, no claims or no such claim, which makes GetConnection throw.
        /// </summary>
        private static string TenantId => System.Security.Claims.ClaimsPrincipal.Current?.Claims?.FirstOrDefault(c => c.Type == @"http://schemas.microsoft.com/identity/claims/tenantid")?.Value ?? "";

        /// <summary>
        /// Creates the tenant's multiplexer on first use and returns the stored one afterwards. TLS
        /// 1.2 is the default. Only the exact setting values "1.1" and "1.0" lower it, and any
        /// other value keeps 1.2. The empty-tenant case throws instead of connecting.
        /// </summary>
        public ConnectionMultiplexer GetConnection()
        {
            if (!string.IsNullOrEmpty(TenantId))
            {
                lock (tenantConnections)
                {
                    if (!tenantConnections.ContainsKey(TenantId))
                    {
                        var option = new ConfigurationOptions
                        {
                            Ssl = true,
                            Password = _password,
                            AllowAdmin = true
                        };
                        option.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                        if (_azureCacheTlsProtocol != null)
                        {
                            if (_azureCacheTlsProtocol == "1.1")
                            {
                                option.SslProtocols = System.Security.Authentication.SslProtocols.Tls11;
                            }
                            else if (_azureCacheTlsProtocol == "1.0")
                            {
                                option.SslProtocols = System.Security.Authentication.SslProtocols.Tls;
                            }
                        }
                        option.EndPoints.Add(_endpointUrl);
                        // Connect blocks until the connection attempt completes, and this happens
                        // while the lock is held, so other tenants' first calls wait too.
                        var multiplexer = ConnectionMultiplexer.Connect(option);
                        tenantConnections.Add(TenantId, multiplexer);
                    }
                    return tenantConnections[TenantId];
                }
            }
            throw new Exception("Unable to create ConnectionMultiplexer for AzureCache, due to missing TenantId");
        }

        /// <summary>
        /// Returns 0 when the setting is null or empty. A non-numeric value makes Convert.ToInt32
        /// throw on every access.
        /// </summary>
        public Int32 DatabaseId => string.IsNullOrEmpty(_databaseId) ? 0 : Convert.ToInt32(_databaseId);

        #endregion Properties

        #region Initialize
        /// <summary>
        /// Passed as the async-state object to GetDatabase for the database handle this instance
        /// uses.
        /// </summary>
        private object AsyncState = new object();
        public AzureSaaSCacheManager(IContextData contextInfo, IAppSettingsManager appSettingsManager, ILogger logger)
            : base(contextInfo, appSettingsManager, logger)
        {
            _endpointUrl = appSettingsManager.GetAppSetting("AzureCacheEndpoint");
            _password = appSettingsManager.GetAppSetting("AzureCachePassword");
            _keySuffix = appSettingsManager.GetAppSetting("RedisCacheSuffix");
            _databaseId = appSettingsManager.GetAppSetting("RedisCacheDatabaseId");
            _azureCacheTlsProtocol = appSettingsManager.GetAppSetting("RedisCacheTlsProtocol");
        }
        /// <summary>
        /// Resolved once per instance and then reused, so the handle stays bound to the tenant that
        /// was current at first access.
        /// </summary>
        private IDatabase AzureCache
        {
            get
            {
                if (_azureCache == null)
                {
                    _azureCache = GetConnection().GetDatabase(DatabaseId, AsyncState);
                }
                return _azureCache;
            }
        }

        #endregion Initialize

        /// <summary>
        /// Builds the key as suffix first, then tenant prefix. For example, key "user.1" with
        /// suffix "-d" and tenant "t1" becomes "t1:user.1-d". FireAndForget returns without
        /// waiting, so write failures are not reported to the caller.
        /// </summary>
        internal override void AddOrUpdateImplementation(string key, DAL.EF.DAL.Cache cacheItem, TimeSpan cacheDuration)
        {
            key = ModifyKeyWithSuffix(key);
            if (!key.StartsWith(TenantId + ":"))
            {
                key = TenantId + ":" + key;
            }
            AzureCache.StringSet(key, cacheItem.Serialize(), cacheDuration, flags: CommandFlags.FireAndForget);
        }
        /// <summary>
        /// Uses the same key normalization as writes. Any exception is logged with the final key
        /// and turned into a null result.
        /// </summary>
        public override DAL.EF.DAL.Cache Get(string key)
        {
            key = ModifyKeyWithSuffix(key);
            if (!key.StartsWith(TenantId + ":"))
            {
                key = TenantId + ":" + key;
            }
            try
            {
                return (DAL.EF.DAL.Cache)AzureCache.Get(key);
            }
            catch (Exception e)
            {
                _logger.Error($"Error getting cache item on key: {key}", e);
                return null;
            }
        }
        /// <summary>
        /// Returns null both for a missing key and after a logged failure. Otherwise the raw bytes
        /// are deserialized into a Cache item.
        /// </summary>
        public override async Task<DAL.EF.DAL.Cache> GetAsync(string key)
        {
            key = ModifyKeyWithSuffix(key);
            if (!key.StartsWith(TenantId + ":"))
            {
                key = TenantId + ":" + key;
            }
            try
            {
                var retB = await AzureCache.StringGetAsync(key);
                if (retB.HasValue)
                {
                    var byt = (byte[])retB;
                    return DeserializeValue<DAL.EF.DAL.Cache>(byt);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error getting cache item on key: {key}", e);
            }
            return null;
        }
        /// <summary>
        /// A null byte array gives default(T). The bytes are copied into a stream that is rewound
        /// to position 0 so the formatter reads from the start.
        /// </summary>
        private T DeserializeValue<T>(byte[] input)
        {
            if (input == null)
            {
                return default(T);
            }
            using (var memStream = new MemoryStream())
            {
                memStream.Write(input, 0, input.Length);
                memStream.Position = 0;
                var obj = new BinaryFormatter().Deserialize(memStream);
                return (T)obj;
            }
        }
        /// <summary>
        /// Appends "*" when missing and prefixes the tenant, but does not add the key suffix. For
        /// example, "user" becomes "t1:user*". The key scan runs on the first endpoint's server
        /// with a page size of 10. Returned keys keep their tenant prefix.
        /// </summary>
        public override IEnumerable<string> GetAllKeys(string pattern)
        {
            var keys = new List<string>();

            if (!pattern.EndsWith("*"))
            {
                pattern = pattern + "*";
            }
            pattern = TenantId + ":" + pattern;

            for (var enumerator = GetConnection().GetServer(GetConnection().GetEndPoints().First()).Keys(DatabaseId, pattern, 10)
                .GetEnumerator(); enumerator.MoveNext();)
            {
                keys.Add(enumerator.Current.ToString());
            }

            return keys;
        }
        /// <summary>
        /// The first-level entry is removed using the key as passed, before the suffix and prefix
        /// are added for Redis.
        /// </summary>
        public override void Remove(string key)
        {
            RemoveFromFirstLevel(key);
            key = ModifyKeyWithSuffix(key);
            if (!key.StartsWith(TenantId + ":"))
            {
                key = TenantId + ":" + key;
            }
            AzureCache.KeyDelete(key, CommandFlags.FireAndForget);
        }

        /// <summary>
        /// The pattern is widened and prefixed as in GetAllKeys. The Lua script runs KEYS on that
        /// pattern and deletes each match except keys containing "SPContextKey". A failure is
        /// logged and rethrown, so the web hook and translations update below run only after the
        /// script succeeds.
        /// </summary>
        public override void RemoveAll(string pattern)
        {
            RemoveAllFromFirstLevel(pattern);

            if (!pattern.EndsWith("*"))
            {
                pattern = pattern + "*";
            }
            pattern = TenantId + ":" + pattern;

            try
            {
                var database = AzureCache;
                var script = LuaScript.Prepare("for _,k in ipairs(redis.call('keys',@pattern)) do if (string.find(k, 'SPContextKey') == nil) then redis.call('del',k) end end");
                database.ScriptEvaluate(script, new { pattern });
            }
            catch (Exception e)
            {
                _logger.Error($"Error removing all with pattern: {pattern}", e);
                throw;
            }

            // Invoke web web-hook to indicate cache was cleared.
            _webHooksInvoker.Value.InvokeAsync(new CacheClearedEvent(pattern));

            // Update the translations cache value.
            var translationsKey = "MeldeviaTranslationsCache";
            // Persist gives this entry a 30-hour lifetime.
            AddOrUpdate(translationsKey, DateTime.UtcNow, CacheDuration.Persist.TimeSpan);
        }

        /// <summary>
        /// Appends the suffix unless the suffix is empty or already appears anywhere in the key, so
        /// normalizing twice does not double it. For example, "*" with suffix "-d" becomes "*-d".
        /// </summary>
        private string ModifyKeyWithSuffix(string key)
        {
            if (string.IsNullOrEmpty(_keySuffix))
            {
                return key;
            }
            if (key.Contains(_keySuffix))
            {
                return key;
            }
            return key += _keySuffix;
        }

        /// <summary>
        /// With suffix "-d" and tenant "t1", "*" becomes "*-d", then "t1:*-d", then "t1:*-d*".
        /// Without a suffix it becomes "t1:*". All matching keys are enumerated to count them.
        /// </summary>
        public override int GetCacheCount()
        {
            var key = ModifyKeyWithSuffix("*");
            if (!key.StartsWith(TenantId + ":"))
            {
                key = TenantId + ":" + key;
            }
            if (!key.EndsWith("*"))
            {
                key = key + "*";
            }
            return GetConnection().GetServer(GetConnection().GetEndPoints().First()).Keys(DatabaseId, key, 10).Count();
        }
    }

    /// <summary>
    /// Each property builds a new instance on every call. Arguments are days, hours, minutes and
    /// seconds, so Short is 5 s, Medium 5 min, Intermediate 2 h, Long 25 h and Persist 30 h.
    /// </summary>
    public class CacheDuration
    {
        public static CacheTimeSpan None => new CacheTimeSpan(TimeSpan.Zero);
        public static CacheTimeSpan Short => new CacheTimeSpan(0, 0, 0, 5);
        public static CacheTimeSpan Medium => new CacheTimeSpan(0, 0, 5, 0);
        public static CacheTimeSpan Intermediate => new CacheTimeSpan(0, 2, 0, 0);
        public static CacheTimeSpan Long => new CacheTimeSpan(0, 25, 0, 0);
        public static CacheTimeSpan Persist => new CacheTimeSpan(0, 30, 0, 0);

        public static CacheTimeSpan Custom(TimeSpan timeSpan) => new CacheTimeSpan(timeSpan);

        /// <summary>
        /// The constructors are internal, so code outside this assembly gets instances only through
        /// CacheDuration.
        /// </summary>
        public class CacheTimeSpan
        {
            public TimeSpan TimeSpan { get; }
            internal CacheTimeSpan(TimeSpan timeSpan) => TimeSpan = timeSpan;
            internal CacheTimeSpan(int days, int hours, int minutes, int seconds) => TimeSpan = new TimeSpan(days, hours, minutes, seconds);

            public override bool Equals(object obj)
            {
                // Requires the exact same runtime type and then compares the wrapped TimeSpan, so
                // two separately created Medium values are equal.
                if (obj == null || GetType() != obj.GetType()) return false;
                var cacheTimeSpan = (CacheTimeSpan)obj;
                return TimeSpan.Equals(cacheTimeSpan.TimeSpan);
            }

            public override int GetHashCode() => TimeSpan.GetHashCode();
        }
    }
}
