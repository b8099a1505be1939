using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public interface ICacheManager
    {
        Cache Get(string key);
        Task<Cache> GetAsync(string key);
        IEnumerable<string> GetAllKeys(string pattern);
        void AddOrUpdate(string key, object value, TimeSpan cacheDuration);
        void Remove(string key);
        void RemoveAll();
        void RemoveAll(string pattern);
        int GetCacheCount();
        T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan firstLevelDuration, CacheDuration.CacheTimeSpan secondLevelDuration, string key);
        T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan cacheDuration, params string[] cacheMapFormat);
    }
}
