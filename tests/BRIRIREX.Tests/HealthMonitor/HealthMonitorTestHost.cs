using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using BRIRIREX.HealthMonitor;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Logs;
using BRIRIREX.Tests.Can;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(BRIRIREX.Tests.HealthMonitor.HealthMonitorTestHost))]

namespace BRIRIREX.Tests.HealthMonitor;

/// <summary>
/// Runs the Health Monitor's own App headless, and builds its host with the program's service
/// wiring over the shipped settings file, pointed at the legacy host in the test output.
/// </summary>
public static class HealthMonitorTestHost
{
    /// <summary>
    /// The user settings file lives under the application-data folder: a temporary one for the tests.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryApplicationData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("BRIRIREX.Tests-").FullName);

    public static string UserSettingsFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "HealthMonitor", "settings.json");

    public static AppBuilder BuildAvaloniaApp() => AppBuilder
        .Configure<HealthMonitorApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static IHost Build(string logsDirectory, params (string Key, string Value)[] settings)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "BRIRIREX.HealthMonitor.settings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["LegacyCanCommClientSettings:HostExe"] = LegacyHostCollection.HostExe,
                ["BinaryBackgroundLoggerSettings:LogsDirectory"] = logsDirectory,
                ["CompressorMonitorSettings:UpdateIntervalMs"] = "100",
                ["BackgroundLoggingServiceSettings:Interval"] = "200",
            })
            .AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, (string?)s.Value)));
        builder.Services.AddCanServices(builder.Configuration);
        builder.Services.AddLogs(builder.Configuration);
        builder.Services.AddCompressor(builder.Configuration);
        builder.Services.AddViewModels();
        return builder.Build();
    }

    /// <summary>
    /// Waits, running the UI thread's jobs when called on it, until the condition holds.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "Timed out waiting for the condition.");
            if (SynchronizationContext.Current is Avalonia.Threading.AvaloniaSynchronizationContext)
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// Publishes the snapshots a test gives it, as the compressor monitor does each poll.
/// </summary>
public sealed class TestCompressorMonitor : ICompressorMonitor
{
    public CompressorStatusSnapshot CompressorStatus { get; set; } = new();
    public event EventHandler<CompressorStatusSnapshot>? CompressorDataUpdatedUnsafe;
    public void Publish(CompressorStatusSnapshot snapshot) => CompressorDataUpdatedUnsafe?.Invoke(this, snapshot);
}
