/*
 * Checks that the legacy .dat text parser reads the open time from the [Header] section and the
 * column labels from the first [Data] line. It then turns each row into a frame whose values are
 * typed by the matching definitions.
 */
using BRIRIREX.BackgroundLogging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRIRIREX.Tests.BackgroundLogging;

public class LegacyBackgroundLogDataTests
{
    [Fact]
    public void ParseFileReadsLabelsAndRowsByTheDefinitionsTypes()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
        File.WriteAllLines(path,
        [
            "[Header]",
            "TITLE, test",
            "FILEOPENTIME, 1000.0 12/1/2026 8:00:00 AM",
            "DATATYPE, TIME, 1",
            "[Data]",
            "Time (sec),Status,Temperature",
            "1000,1,20.5",
            "1002.5,,21",
            "1003,300,22",
            "1004,1,warm",
        ]);
        LogDataDefinition[] definitions =
        [
            new() { Id = 1, Name = "Status", DataType = LogDataDefinitionType.Unsigned8 },
            new() { Id = 3, Name = "Temperature", DataType = LogDataDefinitionType.Float32 },
        ];

        var data = LegacyBackgroundLogData.ParseFile(path, definitions, NullLogger<LegacyBackgroundLogData>.Instance);
        // Deleted right after parsing, before any assert can fail and leave it behind.
        File.Delete(path);

        Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), data.FileOpenTime);
        Assert.Equal(["Time (sec)", "Status", "Temperature"], data.Labels);
        // The rows whose Status does not fit a byte or whose Temperature is no number are dropped.
        Assert.Equal(2, data.Frames.Count);
        // The time column counts seconds from the open-time value 1000.0: 1002.5 is 2.5 s after
        // 8:00:00, which gives 8:00:02.500.
        Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 2, 500), data.Frames[1].TimeStamp);
        Assert.Equal([new LogDataItem { Id = 1, Value = (byte)1 }, new LogDataItem { Id = 3, Value = 20.5f }], data.Frames[0].Values);
        // An empty Status cell leaves that item out of the frame instead of dropping the row.
        Assert.Equal([new LogDataItem { Id = 3, Value = 21f }], data.Frames[1].Values);
    }
}
