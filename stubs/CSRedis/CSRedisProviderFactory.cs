// Stand-in for the maker's BrabeRio.CSRedis provider factory, which can't be had: pub/sub over
// CSRedisCore's CSRedisClient.
using System;
using BrabeRio.CSRedis.Interface;

namespace BrabeRio.CSRedis
{
    /// <summary>
    /// Redis pub/sub over one CSRedisClient, from a connection string such as "127.0.0.1:6379".
    /// </summary>
    public class CSRedisProviderFactory : IRedisProviderFactory, IRedisSubscriberProvider, IDisposable
    {
        private readonly global::CSRedis.CSRedisClient _client;
        private IDisposable _subscription;

        public CSRedisProviderFactory(string connectionString)
        {
            _client = new global::CSRedis.CSRedisClient(connectionString);
        }

        public IRedisSubscriberProvider CreateSubscriberProvider()
        {
            return this;
        }

        public void Subscribe(string channel, Action<string, global::CSRedis.CSRedisClient.SubscribeMessageEventArgs> handler)
        {
            _subscription = _client.Subscribe((channel, message => handler(message.Channel, message)));
        }

        public void Publish(string channel, string message)
        {
            _client.Publish(channel, message);
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}
