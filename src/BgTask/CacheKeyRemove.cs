/*
 * Subscribes at host startup to the Redis channel "CacheKeyChange" and evicts each announced key
 * from the local IMemoryCache, letting other processes invalidate this process's cached entries.
 * All setup happens inside StartAsync and StopAsync does nothing. The extension method registers
 * the service with the host.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using BrabeRio.CSRedis.Interface;
using CSRedis;
using BrabeRio.Log.Manager;

namespace BrabeRio.CSDataBase.BgTask
{
    /// <summary>
    /// 处理key移除集
    /// </summary>
    public class CacheKeyRemoveHostedService : IHostedService
    {
        private readonly IServiceProvider _serviceProvider;
        public CacheKeyRemoveHostedService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }
        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (var scope = _serviceProvider.CreateScope())
                {
                    var redisProviderFactory = scope.ServiceProvider.GetService<IRedisProviderFactory>();
                    // If no Redis factory, subscriber or memory cache is registered, startup still
                    // succeeds and no eviction is ever set up.
                    if (redisProviderFactory == null)
                        return Task.CompletedTask;

                    var subscriberProvider = redisProviderFactory.CreateSubscriberProvider();
                    var memoryCache = scope.ServiceProvider.GetService<IMemoryCache>();
                    if (subscriberProvider == null || memoryCache == null)
                        return Task.CompletedTask;

                    // The handler runs for each published message and uses the string form of the
                    // message body as the cache key. It keeps the cache instance resolved here
                    // after the scope is disposed.
                    subscriberProvider.Subscribe("CacheKeyChange", (channel, message) =>
                    {
                        LogManager.Log.GetLogger("CacheKeyRemoveHostedService").Debug($"清除本地缓存,key:" + message.Body);
                        memoryCache.Remove(message.Body.ToString());
                    });
                }

            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so a Redis problem does not stop the host
                // from starting.
                LogManager.Log.Error("CacheKeyRemoveHostedService", ex);
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
    public static class CacheKeyRemoveWorker
    {
        public static void AddCacheKeyRemoveWorker(this IServiceCollection services)
        {
            // Call this on the service collection so the host starts the subscriber.
            services.AddHostedService<CacheKeyRemoveHostedService>();
        }
    }
}
