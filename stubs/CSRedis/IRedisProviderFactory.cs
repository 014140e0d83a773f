// Stand-in for the maker's BrabeRio.CSRedis.Interface, which can't be had.
using System;

namespace BrabeRio.CSRedis.Interface
{
    /// <summary>
    /// Hands out Redis providers.
    /// </summary>
    public interface IRedisProviderFactory
    {
        IRedisSubscriberProvider CreateSubscriberProvider();
    }

    /// <summary>
    /// Redis pub/sub: publishes text on a channel and hands each received message to a handler.
    /// </summary>
    public interface IRedisSubscriberProvider
    {
        void Subscribe(string channel, Action<string, global::CSRedis.CSRedisClient.SubscribeMessageEventArgs> handler);

        void Publish(string channel, string message);
    }
}
