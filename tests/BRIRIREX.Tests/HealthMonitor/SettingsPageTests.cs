/*
 * Exercises the health monitor's settings page in two ways. The first class runs a full host over
 * a temporary directory, changes the theme, the service hours and the temperature units, and
 * checks both the compressor page and the saved settings file. It then restores the default file
 * for later tests. The second class builds the page model by hand over a test compressor monitor.
 * It checks theme parsing at start, edited hours surviving compressor updates, and when the
 * temperature unit picker is shown.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using BRIRIREX.HealthMonitor;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Settings;
using BRIRIREX.Tests.Can;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static BRIRIREX.Tests.HealthMonitor.HealthMonitorTestHost;

namespace BRIRIREX.Tests.HealthMonitor;

/// <summary>
/// Joining this xUnit collection keeps the test from running in parallel with others in it that
/// share the host and the user settings file.
/// </summary>
[Collection(LegacyHostCollection.Name)]
public class SettingsPageTests
{
    [AvaloniaFact]
    public async Task ChangesAndKeepsThemeServiceHoursAndTemperatureUnits()
    {
        using var dictionary = DictionaryFile.Default();
        // A fresh temporary directory per run means the host starts from its own data, not from an
        // earlier run's.
        using var host = Build(Directory.CreateTempSubdirectory().FullName);
        var page = host.Services.GetRequiredService<SettingsPageViewModel>();
        var compressor = host.Services.GetRequiredService<CompressorPageViewModel>();
        await host.StartAsync(TestContext.Current.CancellationToken);
        try
        {
            // Both pages must show the starting 12500 hours before any edits, or later assertions
            // could race the first compressor update.
            await WaitUntil(() => page.CompressorCurrentHoursText == "12500.0 hrs" && compressor.HoursPrimaryText == "12500.0");
            Assert.True(page.ShowCryomechTemperatureUnits);

            page.SelectedTheme = ThemeOption.Dark;
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

            // This only copies the current 12500 hours into the edit field; the stored value
            // changes when UpdateNewServiceHours is called.
            page.UpdateLastServiceHoursToNow();
            Assert.Equal(12500, page.NewCompressorServiceHours);
            page.NewCompressorServiceHours = 12000;
            page.UpdateNewServiceHours();
            Assert.Equal("12000.0 hrs", page.LastCompressorServiceText);
            // With service at 12000 and current hours at 12500, the compressor page shows the
            // difference, 500.0.
            await WaitUntil(() => compressor.HoursPrimaryText == "500.0");

            page.CryomechTemperatureUnits = page.TemperatureUnitOptions.Single(o => o.Value == TemperatureUnits.Celsius);
            await WaitUntil(() => compressor.HeliumTempPrimaryText == "158.0° C");

            // Saves are deferred, so the test polls the file until Celsius is written as 0.
            await WaitUntil(() => File.Exists(UserSettingsFile) && File.ReadAllText(UserSettingsFile).Contains("\"CryomechTemperatureUnits\": 0"));
            // A new service reads the file back, proving the values persisted rather than only
            // living in memory.
            var kept = new UserSettingsService(NullLogger<UserSettingsService>.Instance).Settings;
            Assert.Equal(("Dark", 12000, TemperatureUnits.Celsius), (kept.Theme, kept.LastCompressorServiceHours, kept.CryomechTemperatureUnits));

            // A cleared field stores 0.
            page.NewCompressorServiceHours = null;
            page.UpdateNewServiceHours();
            Assert.Equal("0.0 hrs", page.LastCompressorServiceText);
        }
        finally
        {
            await host.StopAsync(TestContext.Current.CancellationToken);
            // The other tests start from the default settings: the last deferred save is awaited first.
            await WaitUntil(() => File.ReadAllText(UserSettingsFile).Contains("\"LastCompressorServiceHours\": 0,"), 2000);
            File.Delete(UserSettingsFile);
        }
    }
}

public class SettingsPageRulesTests
{
    /// <summary>
    /// The theme is set before the model is built, because the model reads and applies it in its
    /// constructor.
    /// </summary>
    private static SettingsPageModel Create(string theme, TestCompressorMonitor monitor, ILogger<SettingsPageModel> log)
    {
        var settings = new UserSettingsService(NullLogger<UserSettingsService>.Instance);
        settings.Settings.Theme = theme;
        return new SettingsPageModel(settings, monitor, log);
    }

    [AvaloniaFact]
    public void AStoredThemeThatDoesNotParseIsLoggedAndLeavesTheTheme()
    {
        var log = new ListLogger<SettingsPageModel>();
        // The variant is captured first so the test can show that a bad theme leaves it unchanged.
        var variant = Application.Current!.RequestedThemeVariant;

        var model = Create("Purple", new TestCompressorMonitor(), log);

        Assert.Equal(1, log.Count(LogLevel.Error, "Unable to parse theme 'Purple'"));
        Assert.Equal(ThemeOption.System, model.Theme);
        Assert.Equal(variant, Application.Current.RequestedThemeVariant);
    }

    [AvaloniaFact]
    public void AStoredLightThemeIsAppliedAtStart()
    {
        // Resetting to Default first shows the Light variant comes from the model's constructor.
        Application.Current!.RequestedThemeVariant = ThemeVariant.Default;

        Create("Light", new TestCompressorMonitor(), NullLogger<SettingsPageModel>.Instance);

        Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);
    }

    [AvaloniaFact]
    public void AnEditedServiceHourSurvivesCompressorUpdates()
    {
        var monitor = new TestCompressorMonitor();
        var page = new SettingsPageViewModel(Create("System", monitor, NullLogger<SettingsPageModel>.Instance));

        page.NewCompressorServiceHours = 4000;
        monitor.Publish(new CompressorStatusSnapshot(compressorType: 3, hours: 5000));
        // RunJobs drains the UI dispatcher so the published snapshot reaches the view model before
        // the asserts.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal("5000.0 hrs", page.CompressorCurrentHoursText);
        Assert.Equal(4000, page.NewCompressorServiceHours);
    }

    [AvaloniaFact]
    public void TheTemperatureUnitPickerShowsOnlyForACryomechRtu()
    {
        var monitor = new TestCompressorMonitor();
        var page = new SettingsPageViewModel(Create("System", monitor, NullLogger<SettingsPageModel>.Instance));

        // Type 3 shows the picker and type 2 hides it, so one page covers both states in turn.
        monitor.Publish(new CompressorStatusSnapshot(compressorType: 3));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(page.ShowCryomechTemperatureUnits);

        monitor.Publish(new CompressorStatusSnapshot(compressorType: 2));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(page.ShowCryomechTemperatureUnits);
    }
}
