/*
 * Registers the logging services and the logs and export pages in dependency injection, binding
 * two settings types to configuration sections of the same names. The hosted service is registered
 * through a factory that returns the IBackgroundLoggingService singleton, so the host starts and
 * stops the same instance the rest of the application resolves, not a second one. Pages, view
 * models and views are registered as singletons.
 */
using BRIRIREX.Can;
using BRIRIREX.BackgroundLogging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BRIRIREX.HealthMonitor.Logs;

internal static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLogs(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<BinaryBackgroundLoggerSettings>(configuration.GetSection("BinaryBackgroundLoggerSettings"));
        services.AddSingleton<IBackgroundLogger, BinaryBackgroundLogger>();
        services.Configure<BackgroundLoggingServiceSettings>(configuration.GetSection("BackgroundLoggingServiceSettings"));
        services.AddSingleton<IBackgroundLoggingService, BackgroundLoggingService>();
        services.AddHostedService<BackgroundLoggingService>((sp) =>
        {
            return (BackgroundLoggingService)sp.GetRequiredService<IBackgroundLoggingService>();
        });
        services.AddSingleton<LogsPageModel>();
        services.AddSingleton<LogsPageViewModel>();
        services.AddSingleton<LogsPageView>();
        services.AddSingleton<ExportLogsPageModel>();
        services.AddSingleton<ExportLogsPageViewModel>();
        services.AddSingleton<ExportLogsPageView>();
        return services;
    }
}
