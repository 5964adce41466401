/*
 * Registration helpers that Program calls to fill the host's service collection. CanService is
 * registered once as a singleton behind ICanService and is also run as a hosted service. The
 * settings page and the main window parts are all singletons, so each is created once for the
 * app's lifetime.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using BRIRIREX.Can;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Settings;

namespace BRIRIREX.HealthMonitor
{
   internal static class ServiceCollectionExtensions
   {
      public static IServiceCollection AddCanServices(
         this IServiceCollection services,
         IConfiguration configuration)
      {
         services.Configure<LegacyCanCommClientSettings>(configuration.GetSection("LegacyCanCommClientSettings"));
         // LegacyCanCommClient serves as the ICan implementation, set up from the
         // LegacyCanCommClientSettings section.
         services.AddSingleton<BRIRIREX.Can.ICan, LegacyCanCommClient>();
         services.AddSingleton<ICanService, CanService>();
         // The factory resolves the ICanService singleton and casts it, so the hosted service and
         // the injected service are one instance. The cast fails if ICanService is registered to
         // another type.
         services.AddHostedService<CanService>(sp =>
            (CanService)sp.GetRequiredService<ICanService>());
         
         return services;
      }
      public static IServiceCollection AddViewModels(this IServiceCollection services)
      {
         services.AddSingleton<IUserSettingsService, UserSettingsService>();
         services.AddSingleton<SettingsPageModel>();
         services.AddSingleton<SettingsPageViewModel>();
         services.AddSingleton<SettingsPageView>();
         services.AddSingleton<MainWindowModel>();
         services.AddSingleton<MainWindowViewModel>();
         services.AddSingleton<HomePageView>();
         return services;
      }
   }
}
