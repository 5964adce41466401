/*
 * Exercises BinaryBackgroundLogger end to end in a fresh temp folder. The tests cover month files
 * named by frame timestamp, a sync frame followed by delta frames that hold only changed values,
 * and schema changes rolling to a numbered sequence file. They also cover pruning of old months
 * and what a refused frame or batch leaves behind. Reads go both through the raw file reader and
 * through GetFramesAsync, which rebuilds full frames.
 */
using BRIRIREX.BackgroundLogging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BRIRIREX.Tests.BackgroundLogging;

public sealed class BinaryBackgroundLoggerTests : IDisposable
{
    /// <summary>
    /// A new GUID for each test class instance, so each test gets its own folder, which Dispose
    /// removes again.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "BinaryBackgroundLoggerTests-" + Guid.NewGuid());

    /// <summary>
    /// Frame fills these ids with sbyte, ushort and float values, the CLR types that match each
    /// definition's data type.
    /// </summary>
    private static readonly LogDataDefinition[] Definitions =
    [
        new() { Id = 1, Name = "Status", DataType = LogDataDefinitionType.Signed8 },
        new() { Id = 2, Name = "Pressure", DataType = LogDataDefinitionType.Unsigned16 },
        new() { Id = 3, Name = "Temperature", DataType = LogDataDefinitionType.Float32 },
    ];

    private BinaryBackgroundLogger CreateLogger(int maxMonths = 2)
    {
        var logger = new BinaryBackgroundLogger(NullLogger<BinaryBackgroundLogger>.Instance,
            Options.Create(new BinaryBackgroundLoggerSettings { LogsDirectory = _directory, MaxMonths = maxMonths, SyncFrameEvery = 30 }));
        logger.SetDataDefinitions(Definitions);
        return logger;
    }

    private static LogDataFrame Frame(DateTime time, sbyte status, ushort pressure, float temperature)
    {
        var frame = new LogDataFrame { TimeStamp = time };
        frame.Values.Add(new LogDataItem { Id = 1, Value = status });
        frame.Values.Add(new LogDataItem { Id = 2, Value = pressure });
        frame.Values.Add(new LogDataItem { Id = 3, Value = temperature });
        return frame;
    }

    private static object ValueOf(LogDataFrame frame, ushort id) => frame.Values.Single(v => v.Id == id).Value;

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task WritesSyncAndDeltaFramesAndReadsThemBackWholeByTimeRange()
    {
        var logger = CreateLogger();
        var t0 = new DateTime(2026, 12, 1, 8, 0, 0);
        await logger.LogFrameAsync(Frame(t0, 1, 100, 20.5f));
        await logger.LogFrameAsync(Frame(t0.AddSeconds(10), 1, 101, 20.5f));
        await logger.LogFrameAsync(Frame(t0.AddSeconds(20), 1, 101, 20.5f));
        await logger.LogFrameAsync(Frame(t0.AddSeconds(30), 3, 102, 21f));

        // The file name comes from the frame's month, so December 2026 goes to
        // HealthMonitorLog-2026-12.bin.
        var file = Path.Combine(_directory, "HealthMonitorLog-2026-12.bin");
        var stored = BinaryBackgroundLogger.ReadLogFile(file);
        Assert.Equal(BinaryLogFileKind.Headered, stored.Kind);
        // Delta frames store only changed values. The 10 s frame changes pressure from 100 to 101
        // (1 value) and the 20 s frame changes nothing (0). The 30 s frame changes status,
        // pressure and temperature (3).
        Assert.Equal([true, false, false, false], stored.FrameResults.Select(r => r.Frame!.IsSyncFrame));
        Assert.Equal([3, 1, 0, 3], stored.FrameResults.Select(r => r.Frame!.Values.Count));

        // Both ends are inclusive, so frames at exactly 10 s and 30 s come back while the 0 s sync
        // frame does not. The deltas are still rebuilt into full frames.
        var segments = await logger.GetFramesAsync(t0.AddSeconds(10), t0.AddSeconds(30));
        var segment = Assert.Single(segments);
        Assert.Equal(3, segment.Definitions.Count);
        Assert.Equal([t0.AddSeconds(10), t0.AddSeconds(20), t0.AddSeconds(30)], segment.Frames.Select(f => f.TimeStamp));
        Assert.All(segment.Frames, f => Assert.Equal(3, f.Values.Count));
        Assert.Equal((ushort)101, ValueOf(segment.Frames[1], 2));
        Assert.Equal(20.5f, ValueOf(segment.Frames[1], 3));
        Assert.Equal((sbyte)3, ValueOf(segment.Frames[2], 1));

        Assert.Equal(t0, (await logger.GetOldestStoredFrameAsync())!.Frame.TimeStamp);
        var newest = (await logger.GetNewestStoredFrameAsync())!;
        Assert.Equal(t0.AddSeconds(30), newest.Frame.TimeStamp);
        Assert.Equal(21f, ValueOf(newest.Frame, 3));
        // The stored size equals the length of the single month file.
        Assert.Equal(new FileInfo(file).Length, await logger.GetSizeOfStoredDataAsync());
    }

    [Fact]
    public async Task LogFramesAsyncWritesEachMonthToItsOwnFile()
    {
        var logger = CreateLogger();
        var frames = new[]
        {
            Frame(new DateTime(2026, 11, 30, 23, 59, 0), 1, 100, 20f),
            Frame(new DateTime(2026, 12, 1, 0, 0, 0), 1, 100, 20f),
            Frame(new DateTime(2026, 12, 1, 0, 1, 0), 1, 100, 20f),
        };
        await logger.LogFramesAsync(frames);

        // The 23:59 frame on 30 November lands in the November file even though it was logged in
        // the same call as the December frames.
        Assert.Equal(["HealthMonitorLog-2026-11.bin", "HealthMonitorLog-2026-12.bin"],
            BinaryBackgroundLogger.GetAllLogFilesSorted(_directory).Select(Path.GetFileName));
        var segment = Assert.Single(await logger.GetFramesAsync(DateTime.MinValue, DateTime.MaxValue));
        // Reading across both files gives one segment because the schema is unchanged.
        Assert.Equal(frames.Select(f => f.TimeStamp), segment.Frames.Select(f => f.TimeStamp));
        // The first frame of each file is a sync frame.
        var december = BinaryBackgroundLogger.ReadLogFile(Path.Combine(_directory, "HealthMonitorLog-2026-12.bin"));
        Assert.True(december.FrameResults[0].Frame!.IsSyncFrame);
    }

    [Fact]
    public async Task SchemaChangeRollsToTheNextSequenceFileAndReadsAsTwoSegments()
    {
        var t0 = new DateTime(2026, 12, 2, 8, 0, 0);
        // This logger writes with the three test definitions; the second logger uses a different
        // set in the same month.
        await CreateLogger().LogFrameAsync(Frame(t0, 1, 100, 20f));

        var logger = new BinaryBackgroundLogger(NullLogger<BinaryBackgroundLogger>.Instance,
            Options.Create(new BinaryBackgroundLoggerSettings { LogsDirectory = _directory }));
        logger.SetDataDefinitions([Definitions[0], new LogDataDefinition { Id = 4, Name = "Hours", DataType = LogDataDefinitionType.Float64 }]);
        var frame = new LogDataFrame { TimeStamp = t0.AddMinutes(1) };
        frame.Values.Add(new LogDataItem { Id = 1, Value = (sbyte)1 });
        frame.Values.Add(new LogDataItem { Id = 4, Value = 1234.5 });
        await logger.LogFrameAsync(frame);

        // A different schema in the same month goes to the next sequence file, suffixed .1.
        Assert.Equal(["HealthMonitorLog-2026-12.bin", "HealthMonitorLog-2026-12.1.bin"],
            BinaryBackgroundLogger.GetAllLogFilesSorted(_directory).Select(Path.GetFileName));
        var segments = await logger.GetFramesAsync(t0, t0.AddHours(1));
        // One segment per file schema; the second holds the Float64 Hours value.
        Assert.Equal(2, segments.Count);
        Assert.Equal(1234.5, ValueOf(segments[1].Frames.Single(), 4));
    }

    [Fact]
    public async Task DeletesMonthsPastMaxMonths()
    {
        Directory.CreateDirectory(_directory);
        // Empty placeholder files, including a September sequence file.
        foreach (var name in new[] { "HealthMonitorLog-2026-08.bin", "HealthMonitorLog-2026-09.1.bin", "HealthMonitorLog-2026-10.bin" })
            File.WriteAllBytes(Path.Combine(_directory, name), []);

        await CreateLogger(maxMonths: 2).LogFrameAsync(Frame(new DateTime(2026, 12, 5), 1, 1, 1f));

        // With MaxMonths 2 and a December frame, August and September (with its .1 file) are
        // deleted while October stays.
        Assert.Equal(["HealthMonitorLog-2026-10.bin", "HealthMonitorLog-2026-12.bin"],
            BinaryBackgroundLogger.GetAllLogFilesSorted(_directory).Select(Path.GetFileName));
    }

    [Fact]
    public async Task RefusesAnItemWithoutDefinitionAndKeepsTheDeltaState()
    {
        var logger = CreateLogger();
        var t0 = new DateTime(2026, 12, 3);
        await logger.LogFrameAsync(Frame(t0, 1, 1, 1f));
        var bad = Frame(t0.AddSeconds(1), 1, 1, 1f);
        bad.Values.Add(new LogDataItem { Id = 99, Value = 1 });

        // The whole frame is refused, including its known items.
        var error = await Assert.ThrowsAsync<UnknownLogDataIdException>(() => logger.LogFrameAsync(bad));
        Assert.Equal(99, error.Id);
        await logger.LogFrameAsync(Frame(t0.AddSeconds(2), 1, 1, 1f));
        var stored = BinaryBackgroundLogger.ReadLogFile(Path.Combine(_directory, "HealthMonitorLog-2026-12.bin"));
        // Only two frames are stored, and the second is still a delta, so the refused frame
        // neither got written nor became the delta base.
        Assert.Equal([true, false], stored.FrameResults.Select(r => r.Frame!.IsSyncFrame));
    }

    [Fact]
    public async Task ABatchThatFailsLeavesNoDeltaAgainstItsUnwrittenFrames()
    {
        var logger = CreateLogger();
        var t0 = new DateTime(2026, 12, 4);
        var bad = Frame(t0.AddSeconds(2), 1, 2, 1f);
        bad.Values.Add(new LogDataItem { Id = 99, Value = 1 });

        // The failure on the third frame rejects the whole batch, including the two valid frames
        // before it.
        await Assert.ThrowsAsync<UnknownLogDataIdException>(() => logger.LogFramesAsync([Frame(t0, 1, 1, 1f), Frame(t0.AddSeconds(1), 1, 2, 1f), bad]));
        await logger.LogFrameAsync(Frame(t0.AddSeconds(3), 1, 2, 1f));

        // A single stored frame shows that nothing of the batch was kept. Pressure 2 reads back
        // correctly, so the 3 s frame was not stored as a delta against the unwritten 1 s frame,
        // whose pressure was also 2.
        var frame = Assert.Single(Assert.Single(await logger.GetFramesAsync(t0, t0.AddHours(1))).Frames);
        Assert.Equal(3, frame.Values.Count);
        Assert.Equal((ushort)2, ValueOf(frame, 2));
    }
}
