/*
 * Startup hook that, during ConfigureServices, adds CacheKeyRemoveWorker to the service collection
 * through its AddCacheKeyRemoveWorker helper.
 */
using Microsoft.Extensions.DependencyInjection;
using BrabeRio.Core.AppStartup;
using BrabeRio.CSDataBase.BgTask;

namespace BrabeRio.CSDataBase
{
    /// <summary>
    /// 数据库启动引导
    /// </summary>
    public class DataBaseStartUp:AppStartup
    {
        /// <inheritdoc/>
        public override void ConfigureServices(IServiceCollection services)
        {
            CacheKeyRemoveWorker.AddCacheKeyRemoveWorker(services);
        }
    }
}
