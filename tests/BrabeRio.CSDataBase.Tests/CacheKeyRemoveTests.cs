/*
 * These tests check the host's listener for key changes. With an IRedisProviderFactory registered,
 * a message on the CacheKeyChange channel removes only the named key from the host's memory cache.
 * Without the factory, the same message leaves the cache untouched. Each test starts its host
 * before publishing and stops it at the end.
 */
using System.Threading;
using System.Threading.Tasks;
using BrabeRio.CSRedis;
using BrabeRio.CSRedis.Interface;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class CacheKeyRemoveTests
    {
        /// <summary>
        /// The factory registration is the only difference between the two hosts.
        /// </summary>
        private static IHost BuildHost(bool withRedisProviderFactory)
        {
            return new HostBuilder().ConfigureServices(services =>
            {
                new DataBaseStartUp().ConfigureServices(services);
                services.AddMemoryCache();
                if (withRedisProviderFactory)
                    services.AddSingleton<IRedisProviderFactory>(new CSRedisProviderFactory(Redis.Connection));
            }).Build();
        }

        [Fact]
        public async Task PublishedKeyLeavesTheHostsMemoryCache()
        {
            using var host = BuildHost(true);
            await host.StartAsync();
            var cache = host.Services.GetRequiredService<IMemoryCache>();
            cache.Set("CacheKeyRemoveTests_gone", 1);
            cache.Set("CacheKeyRemoveTests_kept", 1);

            // The publish is handed in alongside the condition rather than sent once up front,
            // because a message published before the listener subscribes is lost.
            Assert.True(Redis.Eventually(() => !cache.TryGetValue("CacheKeyRemoveTests_gone", out _),
                () => Redis.Client.Publish("CacheKeyChange", "CacheKeyRemoveTests_gone")));
            // The key that is still present shows that a change removes one key, not the whole
            // cache.
            Assert.True(cache.TryGetValue("CacheKeyRemoveTests_kept", out _));
            await host.StopAsync();
        }

        [Fact]
        public async Task HostWithoutTheFactoryStartsWithoutTheListener()
        {
            using var host = BuildHost(false);
            await host.StartAsync();
            var cache = host.Services.GetRequiredService<IMemoryCache>();
            cache.Set("CacheKeyRemoveTests_alone", 1);

            Redis.Client.Publish("CacheKeyChange", "CacheKeyRemoveTests_alone");
            // An absence of effect can't be polled for, so a fixed wait gives the message time to
            // arrive before the check.
            Thread.Sleep(500);
            Assert.True(cache.TryGetValue("CacheKeyRemoveTests_alone", out _));
            await host.StopAsync();
        }
    }
}
