/*
 * The cache contract that CacheManagerBase implements. Entries are DAL Cache rows found by key or
 * by key pattern, and ExecuteCached returns a cached value or computes and stores it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Briretro.BLL.Managers
{
    public interface ICacheManager
    {
        DAL.EF.DAL.Cache Get(string key);
        Task<DAL.EF.DAL.Cache> GetAsync(string key);
        IEnumerable<string> GetAllKeys(string pattern);
        void AddOrUpdate(string key, object value, TimeSpan cacheDuration);
        void Remove(string key);
        void RemoveAll();
        void RemoveAll(string pattern);
        int GetCacheCount();
        T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan firstLevelDuration, CacheDuration.CacheTimeSpan secondLevelDuration, string key);
        /// <summary>
        /// Each string of cacheMapFormat is one part of the key.
        /// </summary>
        T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan cacheDuration, params string[] cacheMapFormat);
    }
}
