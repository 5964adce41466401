/*
 * Writes log frames to a comma-separated text file that starts with a bracketed header section.
 * Frames are sorted by timestamp. The union of value ids across all frames forms the columns, in
 * ascending order. Each row holds the seconds since the earliest frame, then one cell per column,
 * and a cell is left empty when a frame lacks that id. Definitions supply column names, values are
 * formatted with the invariant culture, and text is quoted where it needs quoting. Write is a
 * blocking wrapper over WriteAsync with the default batch size.
 */
using System.Globalization;
using System.Text;
using BRIRIREX.BackgroundLogging;

namespace BRIRIREX.HealthMonitor.Logs;

public sealed class LegacyBackgroundLogWriter
{
    public static async Task WriteAsync(
        IEnumerable<LogDataFrame> frames,
        IEnumerable<LogDataDefinition> definitions,
        string targetFilePath,
        int batchSize = 1000)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFilePath);

        if (batchSize <= 0)
        {
            throw new ArgumentException("Batch size must be greater than 0.", nameof(batchSize));
        }

        // Sorts and materializes before the emptiness check, so an empty input throws before any
        // file or directory is created.
        var orderedFrames = frames.OrderBy(frame => frame.TimeStamp).ToList();
        if (orderedFrames.Count == 0)
        {
            throw new ArgumentException("At least one frame is required.", nameof(frames));
        }

        var earliestTimestamp = orderedFrames[0].TimeStamp;
        // Columns are the ascending, deduplicated ids found in any frame. Definitions with no
        // values in the frames produce no column.
        var columnIds = orderedFrames
            .SelectMany(frame => frame.Values)
            .Select(item => item.Id)
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
        // When several definitions share an id, the last one's name is used.
        var definitionNamesById = definitions
            .GroupBy(definition => definition.Id)
            .ToDictionary(group => group.Key, group => group.Last().Name);

        var fullPath = Path.GetFullPath(targetFilePath);
        var directory = Path.GetDirectoryName(fullPath);
        // GetDirectoryName returns null or empty for a root or bare path, and in that case no
        // directory is created.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Overwrites any existing file (append is false) and writes UTF-8 without a byte-order
        // mark.
        await using var writer = new StreamWriter(fullPath, false, new UTF8Encoding(false));
        await writer.WriteLineAsync("[Header]");
        await writer.WriteLineAsync("TITLE, BRIRIREX Health Monitor export");
        // Records the earliest frame as Unix seconds with millisecond precision, then as a date
        // and a 12-hour time, all in the invariant culture.
        await writer.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"FILEOPENTIME, {FormatUnixSeconds(earliestTimestamp)}, {earliestTimestamp:M/d/yyyy}, {earliestTimestamp:h:mm:ss tt}"));
        await writer.WriteLineAsync("DATATYPE, TIME, 1");
        await writer.WriteLineAsync("[Data]");
        await writer.WriteLineAsync(BuildHeaderLine(columnIds, definitionNamesById));

        for (var index = 0; index < orderedFrames.Count; index += batchSize)
        {
            // With 2500 frames and a batch size of 1000, this writes rows 0–999, then 1000–1999,
            // then 2000–2499. Each batch is one string write.
            var lastIndex = Math.Min(index + batchSize, orderedFrames.Count);
            var batch = orderedFrames.Skip(index).Take(lastIndex - index);
            var batchBuilder = new StringBuilder();
            foreach (var frame in batch)
            {
                batchBuilder.AppendLine(BuildDataLine(frame, earliestTimestamp, columnIds));
            }

            await writer.WriteAsync(batchBuilder.ToString());
        }
    }

    public static void Write(
        IEnumerable<LogDataFrame> frames,
        IEnumerable<LogDataDefinition> definitions,
        string targetFilePath)
    {
        WriteAsync(frames, definitions, targetFilePath).GetAwaiter().GetResult();
    }

    private static string BuildHeaderLine(IEnumerable<ushort> columnIds,
                                          IReadOnlyDictionary<ushort, string> definitionNamesById)
    {
        var cells = new List<string> { "Time (sec)" };
        foreach (var id in columnIds)
        {
            // Falls back to "Value_7" for id 7 when its definition is missing or its name is
            // blank.
            var name = definitionNamesById.TryGetValue(id, out var definitionName) && !string.IsNullOrWhiteSpace(definitionName)
                ? definitionName
                : $"Value_{id}";
            cells.Add(FormatCsvField(name));
        }

        return string.Join(",", cells);
    }

    private static string BuildDataLine(LogDataFrame frame,
                                        DateTime earliestTimestamp,
                                        IEnumerable<ushort> columnIds)
    {
        var valuesById = new Dictionary<ushort, object?>();
        foreach (var item in frame.Values)
        {
            // If a frame repeats an id, the later value overwrites the earlier one.
            valuesById[item.Id] = item.Value;
        }

        // The offset is rounded to at most three decimals, so 1.5 s gives "1.5" and 2.0004 s gives
        // "2".
        List<string> cells = [(frame.TimeStamp - earliestTimestamp).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)];
        foreach (var id in columnIds)
        {
            cells.Add(valuesById.TryGetValue(id, out var value)
                ? FormatValue(value)
                : string.Empty);
        }

        return string.Join(",", cells);
    }

    private static string FormatUnixSeconds(DateTime timestamp)
    {
        // DateTimeOffset takes the offset from the DateTime's Kind: Utc values are treated as UTC,
        // and Local or Unspecified values use the local zone.
        var unixSeconds = new DateTimeOffset(timestamp).ToUnixTimeMilliseconds() / 1000d;
        return unixSeconds.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string FormatValue(object? value)
    {
        // Doubles and floats get up to six decimals. Other IFormattable values, such as integers,
        // use the invariant culture without CSV quoting. Anything else goes through ToString and
        // is quoted if needed.
        return value switch
        {
            null => string.Empty,
            double doubleValue => doubleValue.ToString("0.######", CultureInfo.InvariantCulture),
            float floatValue => floatValue.ToString("0.######", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => FormatCsvField(value.ToString() ?? string.Empty)
        };
    }

    private static string FormatCsvField(string text)
    {
        // Quotes the field and doubles any inner quotes, so a"b,c becomes "a""b,c".
        if (text.Contains(',') || text.Contains('"') || text.Contains('\r') || text.Contains('\n'))
        {
            return $"\"{text.Replace("\"", "\"\"")}\"";
        }

        return text;
    }
}
