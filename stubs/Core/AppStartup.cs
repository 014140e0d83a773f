// Stand-in for the maker's BrabeRio.Core.AppStartup and BrabeRio.Core.ServiceLocator, which can't be had.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace BrabeRio.Core.AppStartup
{
    /// <summary>
    /// A module's service registrations, which the host applies to its service collection.
    /// </summary>
    public abstract class AppStartup
    {
        public abstract void ConfigureServices(IServiceCollection services);
    }
}

namespace BrabeRio.Core.ServiceLocator
{
    /// <summary>
    /// The application's root services, set by the host once it is built.
    /// </summary>
    public static class App
    {
        public static IServiceProvider RootServices { get; set; }

        public static T GetService<T>()
        {
            return RootServices.GetService<T>();
        }
    }
}
