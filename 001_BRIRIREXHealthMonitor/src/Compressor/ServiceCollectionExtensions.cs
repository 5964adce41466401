/*
 * Registers the compressor monitor: binds CompressorMonitorSettings from its configuration section
 * and creates one background service that serves as both ICompressorMonitor and the hosted
 * service. It also registers the page model, view model and view as singletons.
 */
using BRIRIREX.HealthMonitor.Compressor;

using Microsoft.Extensions.DependencyInjection;

namespace BRIRIREX.HealthMonitor.Compressor; 

internal static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCompressor(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        services.Configure<CompressorMonitorSettings>(configuration.GetSection("CompressorMonitorSettings"));
        services.AddSingleton<ICompressorMonitor, CompressorMonitorBackgroundService>();
        // The factory resolves the singleton interface and casts it, so the host runs that same
        // instance instead of building a second one.
        services.AddHostedService<CompressorMonitorBackgroundService>(sp => (CompressorMonitorBackgroundService)sp.GetRequiredService<ICompressorMonitor>());
        services.AddSingleton<CompressorPageModel>();
        services.AddSingleton<CompressorPageViewModel>();
        services.AddSingleton<CompressorPageView>();
        return services;
    }
}
