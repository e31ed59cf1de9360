using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;

namespace Zenrilin.Models;

/// <summary>
/// String values with an absolute lifetime in seconds, over the distributed cache (Redis when
/// ZENRILIN_REDIS is set) or over the process's memory cache.
/// </summary>
public class CacheWrapper
{
    private readonly IDistributedCache? distributedCache;
    private readonly IMemoryCache? memoryCache;

    public CacheWrapper(IDistributedCache distributedCache)
    {
        this.distributedCache = distributedCache;
    }

    public CacheWrapper(IMemoryCache memoryCache)
    {
        this.memoryCache = memoryCache;
    }

    /// <summary>
    /// Null when the key is not in the cache or has expired.
    /// </summary>
    public async Task<string?> Get(string key)
    {
        if (distributedCache != null)
            return await distributedCache.GetStringAsync(key);

        return memoryCache!.Get<string>(key);
    }

    public async Task Set(string key, string value, int seconds)
    {
        var lifetime = TimeSpan.FromSeconds(seconds);
        if (distributedCache != null)
            await distributedCache.SetStringAsync(key, value, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = lifetime });
        else
            memoryCache!.Set(key, value, lifetime);
    }

    public async Task Remove(string key)
    {
        if (distributedCache != null)
            await distributedCache.RemoveAsync(key);
        else
            memoryCache!.Remove(key);
    }
}
