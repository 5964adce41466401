/*
 * Entry point that builds the generic host and then runs the Avalonia desktop app on the main
 * thread. Configuration comes from a required JSON settings file, then environment variables, then
 * the command line, and later sources override earlier ones. Serilog, CAN, logs, compressor and
 * view-model services are registered before the host is built. The built host and its services are
 * put on HealthMonitorApp before Avalonia starts. After the window closes, Main waits for the host
 * to shut down, then disposes it and flushes Serilog.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using BRIRIREX.Can;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Logs;
using BRIRIREX.HealthMonitor.Settings;

namespace BRIRIREX.HealthMonitor
{
   internal sealed class Program
   {
      [STAThread]
      public static void Main(string[] args)
      {
         // Building fails if the settings file is missing, because it is added with optional set
         // to false.
         var builder = Host.CreateApplicationBuilder(args);
         builder.Configuration
            .AddJsonFile("BRIRIREX.HealthMonitor.settings.json", optional: false)
            .AddEnvironmentVariables()
            .AddCommandLine(args);

         // Serilog sinks and levels come from the merged configuration, so environment variables
         // or command-line arguments can change them.
         builder.Services.AddSerilog((services, lc) => lc.ReadFrom.Configuration(builder.Configuration));
         builder.Services.AddCanServices(builder.Configuration);
         builder.Services.AddLogs(builder.Configuration);
         builder.Services.AddCompressor(builder.Configuration);
         builder.Services.AddViewModels();

         var host = builder.Build();
         var programLogger = host.Services.GetRequiredService<ILogger<Program>>();
         programLogger.LogInformation("======== Application Start ========");

         // The version is optional; when it is missing, a fixed text is logged in its place.
         var appSemanticVersion = AppSemanticVersionProvider.GetAppSemanticVersion();
         var appSemanticVersionString = "No version information available";
         if (appSemanticVersion != null) appSemanticVersionString = appSemanticVersion.FullText;
         programLogger.LogInformation("Version {v}", appSemanticVersionString);

         try
         {
            // These are set before Avalonia starts so that the app object can resolve services and
            // reach the host.
            HealthMonitorApp.Services = host.Services;
            HealthMonitorApp.Host = host;

            programLogger.LogInformation("Starting Avalonia");
            // Blocks until the classic desktop lifetime ends, which usually means the main window
            // has closed.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            // If a host start task was stored, it is waited on synchronously so startup errors
            // surface here before the shutdown wait.
            HealthMonitorApp.HostStartTask?.GetAwaiter().GetResult();
            programLogger.LogInformation("Waiting for host shutdown");
            host.WaitForShutdown();
            programLogger.LogInformation("Host shutdown completed");
         }
         finally
         {
            programLogger.LogInformation("Application End");
            // Runs even if Avalonia or the host throws, so the services are disposed and the final
            // log events are flushed.
            host.Dispose();
            Log.CloseAndFlush(); // flush final events
         }
      }
      public static AppBuilder BuildAvaloniaApp()
         => AppBuilder.Configure<HealthMonitorApp>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
   }
}
