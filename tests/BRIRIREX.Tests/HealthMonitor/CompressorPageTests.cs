/*
 * Drives the compressor page two ways. The end-to-end tests build a host with
 * HealthMonitorTestHost.Build, rewrite the dictionary file that the legacy host answers SDO reads
 * from, and wait for the page and main window view models to change. CompressorPageModelRulesTests
 * instead pushes hand-made snapshots into a CompressorPageModel through TestCompressorMonitor and
 * reads the flags back at once. Each dictionary line names the SDO a read asks for, then a type
 * and a value, and a rewritten file reaches the page on a later monitor poll.
 */
using Avalonia.Headless.XUnit;
using BRIRIREX.HealthMonitor;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Settings;
using BRIRIREX.Tests.Can;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using static BRIRIREX.Tests.HealthMonitor.HealthMonitorTestHost;

namespace BRIRIREX.Tests.HealthMonitor;

/// <summary>
/// The compressor chain as the program joins it: CanService over the legacy host and the cancomm
/// stand-in, CompressorMonitorBackgroundService, CompressorPageModel, CompressorPageViewModel.
/// </summary>
[Collection(LegacyHostCollection.Name)]
public class CompressorPageTests
{
    /// <summary>
    /// Dictionary text that the first test writes over the default file. The asserts tie these
    /// entries to the page. The u16 500 shows as error code 0x01F4, which is 500 in hex. The string
    /// entry becomes ErrorString. The u16 60 under 0x6700 0x01 shows as helium temperature 60.0° C,
    /// with no Fahrenheit conversion.
    /// </summary>
    private const string Sumitomo = """
        5 0x6600 0x02 i8  3      # running and error
        5 0x6600 0x03 u16 500
        5 0x6600 0x04 u8  2
        5 0x6051 0x06 f32 9.0
        5 0x6700 0x01 u16 60
        5 0x6700 0x02 u16 30
        5 0x6700 0x03 u16 20
        5 0x6700 0x04 u16 0
        5 0x6700 0x05 u16 400
        5 0x6700 0x06 u16 100
        5 0x6700 0x07 u16 1
        5 0x6700 0x08 f32 1.5
        5 0x6700 0x09 f32 21000
        5 0x6700 0x10 str Low helium pressure
        """;

    /// <summary>
    /// AvaloniaFact runs the test on the headless UI thread, so WaitUntil runs the dispatcher's
    /// queued jobs between its polls.
    /// </summary>
    [AvaloniaFact]
    public async Task ShowsTheCompressorValuesRangesAndAlertsAsTheDeviceReportsThem()
    {
        // The default dictionary gives the readings asserted below, such as pressure 250.3 and
        // 12500 hours.
        using var dictionary = DictionaryFile.Default();
        // A new temporary directory serves as the logs directory, so the test starts with no
        // stored frames.
        using var host = Build(Directory.CreateTempSubdirectory().FullName);
        var page = host.Services.GetRequiredService<CompressorPageViewModel>();
        var main = host.Services.GetRequiredService<MainWindowViewModel>();
        // The view models are resolved before the host starts, so they are already listening when
        // the first snapshot is published.
        await host.StartAsync(TestContext.Current.CancellationToken);

        // Until CAN is open the page shows the empty snapshot.
        await WaitUntil(() => page.PressurePrimaryText == "250.3");
        Assert.Equal("Cryomech RTU", page.CompressorType);
        Assert.Equal("(Running)", page.CompressorStatus);
        Assert.Equal("0x0000", page.ErrorCodeString);
        Assert.Equal("4.2° K", page.SecondStageTempPrimaryText);
        // The Cryomech temperatures arrive in Fahrenheit (the default unit) and show in Celsius.
        Assert.Equal("70.0° C", page.HeliumTempPrimaryText);
        Assert.Equal("18.0° C", page.WaterInTempPrimaryText);
        Assert.Equal("30.0° C", page.WaterOutTempPrimaryText);
        Assert.Equal("12500.0", page.HoursPrimaryText);
        // Compared to three decimal places, so the float rounding of 250.3 cannot fail the assert.
        Assert.Equal(250.3, page.PressureGaugeViewModel.NeedleValue, 3);
        // With the default readings no value is out of range and every read succeeds, so the main
        // window shows no compressor badge.
        Assert.False(page.HasError || page.CommunicationError || main.ShowCompressorInfoBadge);

        // Overwriting the file changes what every later read returns. Build sets the monitor's
        // update interval to 100 ms, so the page follows within a few polls.
        File.WriteAllText(dictionary.Path, Sumitomo);
        // The type turning to Sumitomo shows that a snapshot of the new file has been published.
        await WaitUntil(() => page.CompressorType == "Sumitomo");
        Assert.Equal("(Running)", page.CompressorStatus);
        // The i8 status 3 from the new file counts as running with an error, which sets HasError.
        Assert.True(page.HasError);
        Assert.Equal("0x01F4", page.ErrorCodeString);
        Assert.Equal("Low helium pressure", page.ErrorString);
        Assert.Equal("60.0° C", page.HeliumTempPrimaryText);
        // These flags depend on the ranges configured for Sumitomo compressors, which now apply
        // because the type has changed.
        Assert.True(page.PressureError);
        Assert.True(page.SecondStageTempWarning && !page.SecondStageTempError);
        Assert.True(page.HoursWarning);
        Assert.Equal(350, page.PressureGaugeViewModel.NeedleValue);
        // An error on the page makes the main window's compressor badge both visible and critical.
        Assert.True(main.ShowCompressorInfoBadge && main.CompressorInfoBadgeIsCritical);

        await host.StopAsync(TestContext.Current.CancellationToken);
    }

    [AvaloniaFact]
    public async Task AClosedBusShowsCommunicationErrorUntilTheBoardCanBeOpened()
    {
        // The file is created empty and then deleted, so the bus cannot be opened until the file
        // exists again.
        using var dictionary = new DictionaryFile("");
        File.Delete(dictionary.Path);
        // This pair is added after Build's defaults, so it overrides the 200 ms logging interval
        // with 500.
        using var host = Build(Directory.CreateTempSubdirectory().FullName, ("BackgroundLoggingServiceSettings:Interval", "500"));
        var page = host.Services.GetRequiredService<CompressorPageViewModel>();
        var main = host.Services.GetRequiredService<MainWindowViewModel>();
        await host.StartAsync(TestContext.Current.CancellationToken);

        // While the bus is closed, the page reports a communication error.
        await WaitUntil(() => page.CommunicationError);
        // The communication error alone also makes the main window badge critical.
        Assert.True(main.CompressorInfoBadgeIsCritical);

        // The background logging service asks for recovery while the bus is closed.
        File.WriteAllText(dictionary.Path, "5 0x6600 0x04 u8 3\n5 0x6600 0x02 i8 0\n");
        // Once recovery opens the board with the new file, the next snapshot clears the error.
        await WaitUntil(() => !page.CommunicationError);
        // Status 0 from the file shows as stopped.
        Assert.Equal("(Stopped)", page.CompressorStatus);
        await host.StopAsync(TestContext.Current.CancellationToken);
    }

    /// <summary>
    /// A plain Fact with no dispatcher, because it watches ICompressorMonitor directly rather than
    /// a view model.
    /// </summary>
    [Fact]
    public async Task ReadsThatFailWhileTheBusIsOpenArePublishedAsCommunicationError()
    {
        using var dictionary = DictionaryFile.Default();
        using var host = Build(Directory.CreateTempSubdirectory().FullName);
        var monitor = host.Services.GetRequiredService<ICompressorMonitor>();
        await host.StartAsync(TestContext.Current.CancellationToken);
        // Waiting for 12500 hours ensures a good snapshot has been read before listening begins.
        await WaitUntil(() => monitor.CompressorStatus.Hours == 12500);

        var snapshots = new List<CompressorStatusSnapshot>();
        // The handler can run on the monitor's polling thread, so the list is locked both here and
        // where it is asserted.
        monitor.CompressorDataUpdatedUnsafe += (_, s) => { lock (snapshots) snapshots.Add(s); };
        // The board stays open in the host while each read of the missing file fails.
        File.Delete(dictionary.Path);
        // About 1.5 s at the 100 ms update interval leaves many failed polls to record.
        await Task.Delay(1500, TestContext.Current.CancellationToken);
        await host.StopAsync(TestContext.Current.CancellationToken);

        lock (snapshots)
        {
            Assert.Contains(snapshots, s => s.CommunicationError);
            // Every snapshot is either flagged or still holds 12500 hours, so a failed read never
            // passes as data without the flag.
            Assert.All(snapshots, s => Assert.True(s.CommunicationError || s.Hours == 12500));
        }
    }

    [AvaloniaFact]
    public async Task CryomechTemperaturesInCelsiusAreShownAsRead()
    {
        // Besides the type entry, the file holds helium at 65.5 (0x6900 0x09) and water in at 21.0
        // (0x6900 0x06), as the asserts below show.
        using var dictionary = new DictionaryFile("5 0x6600 0x04 u8 3\n5 0x6900 0x09 f32 65.5\n5 0x6900 0x06 f32 21.0\n");
        using var host = Build(Directory.CreateTempSubdirectory().FullName);
        var settings = host.Services.GetRequiredService<IUserSettingsService>().Settings;
        var page = host.Services.GetRequiredService<CompressorPageViewModel>();
        await host.StartAsync(TestContext.Current.CancellationToken);
        try
        {
            // In the default Fahrenheit unit, 65.5 converts to (65.5 − 32) × 5 / 9 = 18.61, shown
            // as 18.6° C.
            await WaitUntil(() => page.HeliumTempPrimaryText == "18.6° C");
            // The page follows the changed setting while the host runs, and in Celsius it shows
            // the value as read.
            settings.CryomechTemperatureUnits = TemperatureUnits.Celsius;
            await WaitUntil(() => page.HeliumTempPrimaryText == "65.5° C");
            Assert.Equal("21.0° C", page.WaterInTempPrimaryText);
        }
        finally
        {
            // Set back to Fahrenheit, the default unit the first test relies on, whether or not
            // the waits succeed.
            settings.CryomechTemperatureUnits = TemperatureUnits.Fahrenheit;
            await host.StopAsync(TestContext.Current.CancellationToken);
        }
    }
}

/// <summary>
/// The rules of CompressorPageModel, fed snapshots as the monitor publishes them.
/// </summary>
public class CompressorPageModelRulesTests
{
    /// <summary>
    /// Shared bounds for the rule tests: error below 5 or above 25, warning below 10 or above 20,
    /// with 0 and 30 as the scale ends.
    /// </summary>
    private static readonly OperatingRange Range = new() { Minimum = 0, LowError = 5, LowWarning = 10, HighWarning = 20, HighError = 25, Maximum = 30 };

    /// <summary>
    /// Builds a model over a TestCompressorMonitor with only Sumitomo ranges set, to match the type
    /// 2 snapshots from Sumitomo(). The off ranges lower LowError to 0, so low pressure on a
    /// stopped compressor is only a warning. Hours have only high bounds: warning above 100, error
    /// above 200.
    /// </summary>
    private static (CompressorPageModel Model, TestCompressorMonitor Monitor, UserAppSettings Settings) Create()
    {
        var ranges = new CompressorRanges
        {
            HeliumTempOperatingRange = Range,
            WaterInTempOperatingRange = Range,
            WaterOutTempOperatingRange = Range,
            HoursOperatingRange = new() { HighWarning = 100, HighError = 200, Maximum = 300 },
            CompressorOnRanges = new() { PressureOperatingRange = Range, SecondStageTempOperatingRange = Range },
            CompressorOffRanges = new()
            {
                PressureOperatingRange = Range with { LowError = 0 },
                SecondStageTempOperatingRange = Range
            },
        };
        var monitor = new TestCompressorMonitor();
        var settingsService = new UserSettingsService(NullLogger<UserSettingsService>.Instance);
        var model = new CompressorPageModel(monitor, Options.Create(new CompressorMonitorSettings { SumitomoRanges = ranges }),
            settingsService, NullLogger<CompressorPageModel>.Instance);
        return (model, monitor, settingsService.Settings);
    }

    private static void Publish(TestCompressorMonitor monitor, CompressorStatusSnapshot snapshot)
    {
        // Raises the event; RunJobs then runs anything the model queued on the UI thread before
        // the test reads it.
        monitor.Publish(snapshot);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Every temperature is 15, inside the 10–20 band, so only the pressure argument and the hours
    /// can raise a flag.
    /// </summary>
    private static CompressorStatusSnapshot Sumitomo(sbyte status, float value, float hours = 0) =>
        new(compressorType: 2, status: status, pressure: value, secondStageTemp: 15, heliumTemp: 15, waterInTemp: 15, waterOutTemp: 15, hours: hours);

    /// <summary>
    /// Each row traces one bound. 4 &lt; 5 is an error. 5 is not below LowError but is below
    /// LowWarning 10, so only a warning. 10 and 20 are inside. 25 is not above HighError but is
    /// above HighWarning, a warning. 26 &gt; 25 is an error and not also a warning.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(4, false, true)]
    [InlineData(5, true, false)]
    [InlineData(10, false, false)]
    [InlineData(20, false, false)]
    [InlineData(25, true, false)]
    [InlineData(26, false, true)]
    public void RangeCheckTestsErrorBeforeWarningWithExclusiveBounds(float pressure, bool warning, bool error)
    {
        var (model, monitor, _) = Create();
        Publish(monitor, Sumitomo(1, pressure));

        Assert.Equal((warning, error), (model.PressureWarning, model.PressureError));
        // HasError and HasWarning follow the pressure flags here, because every other value is in
        // range.
        Assert.Equal(error, model.HasError);
        Assert.Equal(warning, model.HasWarning);
    }

    [AvaloniaFact]
    public void PressureRangesFollowWhetherTheCompressorRuns()
    {
        var (model, monitor, _) = Create();
        // Status 1 means running, so the on ranges apply and 2 < 5 is an error.
        Publish(monitor, Sumitomo(1, 2));
        Assert.True(model.CompressorRunning);
        Assert.True(model.PressureError);

        // Stopped, the off ranges apply, where 2 is within the error bound.
        Publish(monitor, Sumitomo(0, 2));
        Assert.False(model.CompressorRunning);
        // In the off ranges, 2 is still below LowWarning 10, so it stays a warning.
        Assert.False(model.PressureError);
        Assert.True(model.PressureWarning);
    }

    [AvaloniaFact]
    public void DecodesTypeAndStatusCodes()
    {
        var (model, monitor, _) = Create();
        // Status 3 is running with an error. The error alone sets HasError, although pressure 15
        // is in range.
        Publish(monitor, Sumitomo(3, 15));
        Assert.Equal(CompressorTypes.Sumitomo, model.CompressorType);
        Assert.True(model.CompressorRunning && model.CompressorHasError && model.HasError);

        // Status 2 keeps the error without running.
        Publish(monitor, Sumitomo(2, 15));
        Assert.False(model.CompressorRunning);
        Assert.True(model.CompressorHasError);

        Publish(monitor, new CompressorStatusSnapshot(compressorType: 1));
        Assert.Equal(CompressorTypes.Cryomech, model.CompressorType);
        // An unknown type 9 with status −1 decodes as Unknown and is reported as a communication
        // error.
        Publish(monitor, new CompressorStatusSnapshot(compressorType: 9, status: -1));
        Assert.Equal(CompressorTypes.Unknown, model.CompressorType);
        Assert.True(model.CommunicationError);
    }

    [AvaloniaFact]
    public void HoursCountFromTheLastServiceAndNeverGoBelowZero()
    {
        var (model, monitor, settings) = Create();
        // Hours count from the last service: 1150 − 1000 = 150, which is above HighWarning 100 and
        // below HighError 200.
        settings.LastCompressorServiceHours = 1000;
        try
        {
            Publish(monitor, Sumitomo(1, 15, hours: 1150));
            Assert.Equal(150, model.Hours);
            Assert.True(model.HoursWarning);

            // A reading below the last service gives 900 − 1000 = −100, which is clamped to 0 and
            // lies inside the range.
            Publish(monitor, Sumitomo(1, 15, hours: 900));
            Assert.Equal(0, model.Hours);
            Assert.False(model.HoursWarning);
        }
        finally
        {
            // Reset to 0 whether or not the assertions pass.
            settings.LastCompressorServiceHours = 0;
        }
    }
}
