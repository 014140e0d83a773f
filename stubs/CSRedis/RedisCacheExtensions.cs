// Stand-in for the maker's BrabeRio.CSRedis.Extent, which can't be had.
using System;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace BrabeRio.CSRedis.Extent
{
    public static class RedisCacheExtensions
    {
        /// <summary>
        /// Reads <paramref name="key"/> back from JSON; on a miss calls <paramref name="factory"/>
        /// with new options and stores a non-null result as JSON with those options.
        /// </summary>
        public static T RedisGetOrCreate<T>(this IDistributedCache cache, string key, Func<DistributedCacheEntryOptions, T> factory)
        {
            var json = cache.GetString(key);
            if (json != null)
                return JsonSerializer.Deserialize<T>(json);

            var options = new DistributedCacheEntryOptions();
            var value = factory(options);
            if (value != null)
                cache.SetString(key, JsonSerializer.Serialize(value), options);
            return value;
        }
    }
}
