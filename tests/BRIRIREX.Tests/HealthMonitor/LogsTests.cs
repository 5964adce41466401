/*
 * Tests the logging path from CAN reads to stored frames, and back out through the logs page and
 * the export. BackgroundLoggingTests run BackgroundLoggingService either inside the full host or
 * alone through CreateService, over a CanService on the legacy host client or on the in-process
 * CanStaticSim. They check the result through FrameLoggedUnsafe, the stored log file or the
 * messages a ListLogger collects. LogsPageTests first write frames into a temporary directory with
 * a BinaryBackgroundLogger, then build a host over that directory and read its page and export
 * view models, which load the stored frames themselves.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using BRIRIREX.BackgroundLogging;
using BRIRIREX.Can;
using BRIRIREX.HealthMonitor;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Logs;
using BRIRIREX.Tests.Can;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using static BRIRIREX.Tests.HealthMonitor.HealthMonitorTestHost;

namespace BRIRIREX.Tests.HealthMonitor;

/// <summary>
/// Several tests here start the legacy host, so the class shares that collection and runs one test
/// at a time with the others in it.
/// </summary>
[Collection(LegacyHostCollection.Name)]
public class BackgroundLoggingTests
{
    /// <summary>
    /// Returns null when the frame has no value with that id; SingleOrDefault throws if the id
    /// appears twice.
    /// </summary>
    private static object? ValueOf(LogDataFrame frame, ushort id) => frame.Values.SingleOrDefault(v => v.Id == id)?.Value;

    [Fact]
    public async Task LogsTheMappedSdosAndCompressorValuesEachInterval()
    {
        using var dictionary = DictionaryFile.Default();
        var logs = Directory.CreateTempSubdirectory().FullName;
        using var host = Build(logs);
        var logger = host.Services.GetRequiredService<IBackgroundLogger>();
        await host.StartAsync(TestContext.Current.CancellationToken);

        LogDataFrame? newest = null;
        // Polls until the newest stored frame holds id 102, not merely until a first frame exists.
        // The call blocks on Result because WaitUntil takes a synchronous condition.
        await WaitUntil(() => (newest = logger.GetNewestStoredFrameAsync().Result?.Frame) is { } f && ValueOf(f, 102) is not null);
        Assert.Equal(4.2f, ValueOf(newest!, 1));
        // Values keep their definition's type when boxed, so the expected values are cast to sbyte
        // and byte; a plain int would not be equal.
        Assert.Equal((sbyte)1, ValueOf(newest!, 100));
        Assert.Equal((byte)3, ValueOf(newest!, 102));
        Assert.Equal(12500f, ValueOf(newest!, 103));
        Assert.Equal((short)1, ValueOf(newest!, 122));
        Assert.Equal(80.5f, ValueOf(newest!, 129));

        // Changing one SDO's value lets the test check that only that value appears in a later
        // delta frame.
        File.WriteAllText(dictionary.Path, File.ReadAllText(dictionary.Path).Replace("f32 80.5", "f32 77.5"));
        await WaitUntil(() => ValueOf(logger.GetNewestStoredFrameAsync().Result!.Frame, 129) is 77.5f);
        await host.StopAsync(TestContext.Current.CancellationToken);

        // Exactly one log file is written, with the name GetFileName gives for the current time.
        var file = Assert.Single(Directory.GetFiles(logs));
        Assert.Equal(BinaryBackgroundLogger.GetFileName(DateTime.Now), Path.GetFileName(file));
        var frames = BinaryBackgroundLogger.ReadLogFile(file).FrameResults.Select(r => r.Frame!).ToList();
        // Unchanged frames are written as deltas; the changed value alone goes into the next one.
        Assert.Contains(frames, f => !f.IsSyncFrame && f.Values.Count == 0);
        // The frame after the change carries id 129 alone, with the new 77.5.
        Assert.Contains(frames, f => !f.IsSyncFrame && f.Values.Count == 1 && ValueOf(f, 129) is 77.5f);
    }

    [Fact]
    public async Task WhileCanIsClosedAsksForRecoveryAndWritesNoFrame()
    {
        using var dictionary = new DictionaryFile("");
        // With the dictionary deleted, the bus cannot be opened.
        File.Delete(dictionary.Path);
        var logs = Directory.CreateTempSubdirectory().FullName;
        using var host = Build(logs);
        await host.StartAsync(TestContext.Current.CancellationToken);
        var can = host.Services.GetRequiredService<ICanService>();
        // A second of logging intervals passes while the bus is closed, and no frame is written,
        // so no log file exists.
        await Task.Delay(1000, TestContext.Current.CancellationToken);
        Assert.False(can.IsOpen);
        Assert.Empty(Directory.GetFiles(logs));

        // Once the file exists, the recovery the logging service requests opens the bus, and the
        // first frame creates the log file.
        File.WriteAllText(dictionary.Path, "5 0x6051 0x06 f32 5.5\n");
        await WaitUntil(() => Directory.GetFiles(logs).Length == 1);
        Assert.True(can.IsOpen);
        await host.StopAsync(TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task ACanOpenAbortIsLoggedOncePerCodeAndLeftOutOfTheFrame()
    {
        // Only the status entry exists, as i8 −2. The Second Stage Temp map reads an object the
        // dictionary lacks, and every interval gets a CANopen abort.
        using var dictionary = new DictionaryFile("5 0x6600 0x04 i8 -2\n");
        // The services are built by hand rather than through the host, so only this CanService and
        // this logging service run.
        var canService = new CanService(NullLogger<CanService>.Instance, LegacyHostCollection.CreateClient());
        var log = new ListLogger<BackgroundLoggingService>();
        var service = CreateService(canService, log,
            new SdoDataDefinitionMap { LogDefinitionId = 1, SDO = new SdoDefinition("Second Stage Temp", 5, "6051", "06", SdoAccessType.ReadOnly, SdoDataType.Float32) },
            new SdoDataDefinitionMap { LogDefinitionId = 2, SDO = new SdoDefinition("Status", 5, "6600", "04", SdoAccessType.ReadOnly, SdoDataType.Signed8) });
        var frames = new List<LogDataFrame>();
        service.FrameLoggedUnsafe += (_, f) => { lock (frames) frames.Add(f); };
        await canService.StartAsync(TestContext.Current.CancellationToken);
        await service.StartAsync(TestContext.Current.CancellationToken);
        // Three frames mean at least three intervals, each with a failing read.
        await WaitUntil(() => { lock (frames) return frames.Count >= 3; });
        await service.StopAsync(TestContext.Current.CancellationToken);
        await canService.StopAsync(TestContext.Current.CancellationToken);

        // The warning for this abort code is logged once, although the read failed in every frame.
        Assert.Equal(1, log.Count(LogLevel.Warning, "reported CANopen error 0x06020000 - object does not exist in object directory"));
        lock (frames)
            Assert.All(frames, f => Assert.Equal([new LogDataItem { Id = 2, Value = (sbyte)-2 }], f.Values));
    }

    [Fact]
    public async Task AFrameThatFailsToBeLoggedDoesNotStopLogging()
    {
        // CanStaticSim answers in process, so this test needs neither the legacy host nor a
        // dictionary.
        var sim = new CanStaticSim(Options.Create(new CanStaticSimSettings
        {
            SDOs = [new SdoDefinition("Temp", 5, "6051", "06", SdoAccessType.ReadOnly, SdoDataType.Float32)]
        }));
        var canService = new CanService(NullLogger<CanService>.Instance, sim);
        var service = CreateService(canService, NullLogger<BackgroundLoggingService>.Instance,
            new SdoDataDefinitionMap { LogDefinitionId = 1, SDO = new SdoDefinition("Temp", 5, "6051", "06", SdoAccessType.ReadOnly, SdoDataType.Float32) });
        var frames = 0;
        // The first call throws. Interlocked is used because the handler runs on the service's
        // thread while the test polls the count.
        service.FrameLoggedUnsafe += (_, _) =>
        {
            if (Interlocked.Increment(ref frames) == 1)
                throw new IOException("first frame fails");
        };
        await canService.StartAsync(TestContext.Current.CancellationToken);
        await WaitUntil(() => canService.IsOpen);
        await service.StartAsync(TestContext.Current.CancellationToken);

        // Reaching three frames shows that logging went on after the first frame failed.
        await WaitUntil(() => frames >= 3);
        await service.StopAsync(TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task ARecoveryCancelledWhileABusCallRunsLeavesLaterRecoveriesWorking()
    {
        using var dictionary = DictionaryFile.Default();
        var log = new ListLogger<CanService>();
        var canService = new CanService(log, LegacyHostCollection.CreateClient());
        await canService.StartAsync(TestContext.Current.CancellationToken);
        await WaitUntil(() => canService.IsOpen);

        // BlockReads holds reads in the legacy host, so the read started next stays in progress on
        // the bus.
        dictionary.BlockReads();
        var read = Task.Run(() => canService.ReadSdoAsync(5, 0x6600, 4), TestContext.Current.CancellationToken);
        // The 200 ms delay lets the read start before recovery is requested.
        await Task.Delay(200, TestContext.Current.CancellationToken);
        using var cancel = new CancellationTokenSource(200);
        // Recovery waits for the bus call that is still running, so its 200 ms token cancels it
        // first.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => canService.RequestRecoveryAsync(cancel.Token));
        dictionary.Unblock();
        // Once released, the held read completes with byte 3 from the default dictionary.
        Assert.Equal(new byte[] { 3 }, (await read).Data);

        // A later recovery still completes, and the open message is counted only once over the
        // whole test.
        await canService.RequestRecoveryAsync(TestContext.Current.CancellationToken);
        Assert.Equal(1, log.Count(LogLevel.Information, "CAN opened successfully"));
        await canService.StopAsync(TestContext.Current.CancellationToken);
    }

    /// <summary>
    /// Reports a communication error and never raises its event, so the logging service gets no
    /// compressor values from it.
    /// </summary>
    private sealed class ClosedCompressor : ICompressorMonitor
    {
        public CompressorStatusSnapshot CompressorStatus { get; } = new(communicationError: true);
        public event EventHandler<CompressorStatusSnapshot>? CompressorDataUpdatedUnsafe { add { } remove { } }
    }

    /// <summary>
    /// Ids 1 and 2 take SDO maps. Id 100 also appears below as the compressor status id, so a map
    /// to it is refused.
    /// </summary>
    private static readonly LogDataDefinition[] Definitions =
    [
        new() { Id = 1, Name = "Second Stage Temp", DataType = LogDataDefinitionType.Float32 },
        new() { Id = 2, Name = "Status", DataType = LogDataDefinitionType.Signed8 },
        new() { Id = 100, Name = "Compressor Status", DataType = LogDataDefinitionType.Signed8 },
    ];

    /// <summary>
    /// Builds a logging service with a 50 ms interval, its own temporary logs directory and
    /// ClosedCompressor. Ids 100 to 104 are set aside for compressor data.
    /// </summary>
    private static BackgroundLoggingService CreateService(ICanService can, ILogger<BackgroundLoggingService> log, params SdoDataDefinitionMap[] maps)
    {
        var logger = new BinaryBackgroundLogger(NullLogger<BinaryBackgroundLogger>.Instance,
            Options.Create(new BinaryBackgroundLoggerSettings { LogsDirectory = Directory.CreateTempSubdirectory().FullName }));
        return new BackgroundLoggingService(can, log, logger, Options.Create(new BackgroundLoggingServiceSettings
        {
            Interval = 50,
            SDOs = maps,
            LogDataDefinitions = Definitions,
            CompressorDataDefinitions = new CompressorDefinitions { Status = 100, ErrorCode = 101, CompressorType = 102, ElapsedHours = 103, ErrorString = 104 }
        }), new ClosedCompressor());
    }

    [Fact]
    public async Task MapsOnlySdosWithADefinitionOfTheSameTypeNotReservedAndNotTwice()
    {
        var sim = new CanStaticSim(Options.Create(new CanStaticSimSettings
        {
            SDOs =
            [
                new SdoDefinition("Temp", 5, "6051", "06", SdoAccessType.ReadOnly, SdoDataType.Float32),
                new SdoDefinition("Status", 5, "6600", "02", SdoAccessType.ReadOnly, SdoDataType.Unsigned8),
                new SdoDefinition("Status", 5, "6600", "03", SdoAccessType.ReadOnly, SdoDataType.Signed8),
            ]
        }));
        var canService = new CanService(NullLogger<CanService>.Instance, sim);
        var log = new ListLogger<BackgroundLoggingService>();
        // Only the first map is kept. Map 2's Unsigned8 SDO does not match its Signed8 definition,
        // the second id 1 is a duplicate, id 100 is compressor data, id 7 has no definition and id
        // 8 has no SDO.
        var service = CreateService(canService, log,
            new SdoDataDefinitionMap { LogDefinitionId = 1, SDO = new SdoDefinition("Temp", 5, "6051", "06", SdoAccessType.ReadOnly, SdoDataType.Float32) },
            new SdoDataDefinitionMap { LogDefinitionId = 2, SDO = new SdoDefinition("Status", 5, "6600", "02", SdoAccessType.ReadOnly, SdoDataType.Unsigned8) },
            new SdoDataDefinitionMap { LogDefinitionId = 1, SDO = new SdoDefinition("Temp", 5, "6051", "06", SdoAccessType.ReadOnly, SdoDataType.Float32) },
            new SdoDataDefinitionMap { LogDefinitionId = 100, SDO = new SdoDefinition("Status", 5, "6600", "03", SdoAccessType.ReadOnly, SdoDataType.Signed8) },
            new SdoDataDefinitionMap { LogDefinitionId = 7, SDO = new SdoDefinition("Status", 5, "6600", "03", SdoAccessType.ReadOnly, SdoDataType.Signed8) },
            new SdoDataDefinitionMap { LogDefinitionId = 8 });

        // The constructor logs each of these errors once, before the service is started.
        Assert.Equal(1, log.Count(LogLevel.Error, "Definition 2 with type Signed8 is mapped to SDO with type Unsigned8"));
        Assert.Equal(1, log.Count(LogLevel.Error, "Map already has LogDataDefinition 1 mapped"));
        Assert.Equal(1, log.Count(LogLevel.Error, "LogDefinitionId 100 is mapped to compressor data"));
        Assert.Equal(1, log.Count(LogLevel.Error, "LogDefinitionId 7 but no definition with that ID exists"));
        Assert.Equal(1, log.Count(LogLevel.Error, "LogDefinitionId 8 but SDO is null"));

        LogDataFrame? frame = null;
        // The ??= keeps only the first frame logged.
        service.FrameLoggedUnsafe += (_, f) => frame ??= f;
        await canService.StartAsync(TestContext.Current.CancellationToken);
        await WaitUntil(() => canService.IsOpen);
        await service.StartAsync(TestContext.Current.CancellationToken);
        await WaitUntil(() => frame is not null);
        await service.StopAsync(TestContext.Current.CancellationToken);

        // Only the valid map is read; a closed compressor adds no values.
        Assert.Equal([new LogDataItem { Id = 1, Value = 276.3f }], frame!.Values);
    }
}

/// <summary>
/// The logs page and the export over stored frames, through the program's wiring.
/// </summary>
public class LogsPageTests : IDisposable
{
    /// <summary>
    /// Each test gets its own empty temporary directory, which Dispose removes with its contents.
    /// </summary>
    private readonly string _logs = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_logs, true);

    /// <summary>
    /// Writes one frame per time, each with a single Float32 value for id 1 counting up from 4: the
    /// first frame holds 4, the second 5, and so on.
    /// </summary>
    private async Task<BinaryBackgroundLogger> StoreFrames(params DateTime[] times)
    {
        var logger = new BinaryBackgroundLogger(NullLogger<BinaryBackgroundLogger>.Instance,
            Options.Create(new BinaryBackgroundLoggerSettings { LogsDirectory = _logs, MaxMonths = 12 }));
        logger.SetDataDefinitions([new LogDataDefinition { Id = 1, Name = "Second Stage Temp", DataType = LogDataDefinitionType.Float32 }]);
        var value = 4f;
        foreach (var time in times)
        {
            var frame = new LogDataFrame { TimeStamp = time };
            frame.Values.Add(new LogDataItem { Id = 1, Value = value++ });
            await logger.LogFrameAsync(frame);
        }
        return logger;
    }

    [AvaloniaFact]
    public async Task ShowsTheLoggingStateAndWhatIsStored()
    {
        var now = DateTime.Now;
        await StoreFrames(now.AddDays(-3), now.AddDays(-2), now.AddMinutes(-1));
        using var host = Build(_logs);
        var page = host.Services.GetRequiredService<LogsPageViewModel>();

        // Waits for the page to load the stats of the three frames stored above.
        await WaitUntil(() => page.LogStatsPrimaryText == "3 days of logs");
        var size = new FileInfo(Directory.GetFiles(_logs).Single()).Length;
        // With one small file, the page gives the file size in bytes.
        Assert.Equal($"({now.AddDays(-3):M/d/y} - {now:M/d/y}, {size} bytes)", page.LogStatsSecondaryText);
        Assert.Equal("Last log entry " + now.AddMinutes(-1).ToString("f"), page.LastLogEntryText);
        // CAN is not open: logging is stopped, and the Logs item shows the critical badge.
        Assert.Equal("Stopped", page.LoggingState);
        Assert.True(page.LoggingStateError && page.ShowStatus);
        Assert.True(host.Services.GetRequiredService<MainWindowViewModel>().LogsInfoBadgeIsCritical);

        // Sizes step by 1024.
        File.WriteAllBytes(Path.Combine(_logs, "HealthMonitorLog-2020-01.bin"), new byte[3 * 1024 * 1024]);
        // A new view model reads the stats again.
        page = new LogsPageViewModel(new LogsPageModel(host.Services.GetRequiredService<ICanService>(),
            host.Services.GetRequiredService<IBackgroundLogger>(), host.Services.GetRequiredService<IBackgroundLoggingService>(),
            NullLogger<LogsPageModel>.Instance));
        await WaitUntil(() => page.LogStatsSecondaryText.EndsWith(" MB)"));
        Assert.EndsWith($", {3 + size / 1048576f:0.0} MB)", page.LogStatsSecondaryText);
    }

    [AvaloniaFact]
    public async Task ExportsTheSelectedDaysInTheLegacyTextFormat()
    {
        var now = DateTime.Now;
        // The frames hold 4 at −20 days, 5 at −5 days 01:00, 6 at −1 day 02:00 and 7 at −1 day
        // 03:00.
        await StoreFrames(now.AddDays(-20), now.AddDays(-5).Date.AddHours(1), now.AddDays(-1).Date.AddHours(2), now.AddDays(-1).Date.AddHours(3));
        using var host = Build(_logs);
        var export = host.Services.GetRequiredService<ExportLogsPageViewModel>();

        // The calendar spans the stored frames and starts with their last ten days selected.
        await WaitUntil(() => export.CalendarEnabled && export.InitialSelectedDateRange is not null);
        Assert.Equal(now.AddDays(-20), export.StartDate);
        Assert.Equal(now.AddDays(-1).Date.AddHours(3), export.EndDate);
        // The initial selection starts ten days before the last frame: −1 day 03:00 minus 10 days
        // is −11 days 03:00.
        Assert.Equal(now.AddDays(-11).Date.AddHours(3), export.InitialSelectedDateRange!.Item1);
        Assert.True(export.ExportEnabled);

        // Selecting −5 to −1 days by date takes the last three frames, with values 5, 6 and 7.
        export.UpdateSelectedDateRange(now.AddDays(-5).Date, now.AddDays(-1).Date);
        await WaitUntil(() => export.SelectedFramesSummary == "3 frames, 3 data points");
        Assert.Equal("~ 21 bytes", export.EstimatedLegacyFileSize);
        Assert.Equal(now.AddDays(-5).Date.ToString("d"), export.SelectedStartDateString);

        var path = Path.Combine(_logs, "export.dat");
        await export.SaveSelectedAsLegacyDatFileAsync(path);
        Assert.Equal("Export complete", export.ExportStatus);
        var lines = File.ReadAllLines(path);
        Assert.Equal("[Header]", lines[0]);
        Assert.StartsWith("FILEOPENTIME, ", lines[2]);
        Assert.Equal("[Data]", lines[4]);
        Assert.Equal("Time (sec),Second Stage Temp", lines[5]);
        // Times are seconds from the first selected frame: 4 days and 1 hour later is 349200, and
        // one more hour gives 352800.
        Assert.Equal(["0,5", "349200,6", "352800,7"], lines[6..]);
    }

    [AvaloniaFact]
    public void WithNoStoredLogsExportIsDisabled()
    {
        using var host = Build(_logs);
        var export = host.Services.GetRequiredService<ExportLogsPageViewModel>();
        // Runs the dispatcher's queued jobs, so anything the view model posted has run before the
        // asserts.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal("No logs available", export.ActionText);
        Assert.False(export.ExportEnabled || export.CalendarEnabled);
    }

    [Fact]
    public void MergesSegmentsOfTwoSchemasIntoOne()
    {
        var a = new LogDataDefinition { Id = 1, Name = "A", DataType = LogDataDefinitionType.Float32 };
        var b = new LogDataDefinition { Id = 2, Name = "B", DataType = LogDataDefinitionType.Signed8 };
        var t = new DateTime(2026, 12, 1);
        // The second segment's schema adds definition b to a.
        LogDataSegment[] segments =
        [
            new([a], [new LogDataFrame { TimeStamp = t }, new LogDataFrame { TimeStamp = t.AddSeconds(1) }]),
            new([a, b], [new LogDataFrame { TimeStamp = t.AddSeconds(2) }]),
        ];

        var merged = LogDataSegmentMerger.Merge(segments);

        // Frames come out in segment order, and Definitions is the segments' lists joined in
        // order, [a] then [a, b].
        Assert.Equal([t, t.AddSeconds(1), t.AddSeconds(2)], merged.Frames.Select(f => f.TimeStamp));
        Assert.Equal([a, a, b], merged.Definitions);
        // An empty list of segments gives no frames.
        Assert.Empty(LogDataSegmentMerger.Merge([]).Frames);
    }
}
