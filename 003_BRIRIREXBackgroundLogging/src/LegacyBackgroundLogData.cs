/*
 * Reads a text log in stages: it skips to a FILEOPENTIME line, then to a [Data] line, takes the
 * next line as comma-separated column labels, and turns every later line into a LogDataFrame. The
 * first field of each row is a seconds counter, converted to a DateTime by offsetting it from the
 * file-open counter and date. The other fields are parsed by finding each label's definition and
 * reading the text as the type that definition declares. ParseFile stores the header values and
 * labels on the instance and passes them to ConvertLineToDataFrame, so rows are only converted
 * after the header stages are done.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// Contains labelled data parsed from a text log file of captured data values.
/// </summary>
public class LegacyBackgroundLogData
{
    #region Fields

    /// <summary>
    /// Left at DateTime.MinValue when the FILEOPENTIME date text cannot be parsed under either
    /// culture.
    /// </summary>
    public DateTime FileOpenTime { get; set; }

    /// <summary>
    /// NaN means no file-open counter was read, and every converted row time then falls back to
    /// DateTime.MinValue.
    /// </summary>
    public double FileOpenTimeStamp { get; set; } = double.NaN;

    /// <summary>
    /// Includes the first column's label, which belongs to the timestamp field, so label index i
    /// lines up with value index i.
    /// </summary>
    public IReadOnlyList<string> Labels => _labels;

    public IReadOnlyList<LogDataFrame> Frames => _frames;
    private List<string> _labels = new();

    private List<LogDataFrame> _frames = new();

    #endregion

    #region Methods

    /// <summary>
    /// Calculates a DateTime based on a raw TimeStamp value and this instance's FileOpenTime and FileOpenTimeStamp.
    /// If either FileOpenTimeStamp or the provided rowTimeStamp was not set, will return DateTime.MinValue.
    /// </summary>
    public DateTime ConvertRowTimeStampToDateTime(double rowTimeStamp)
    {
        // With FileOpenTimeStamp 1000.5 and rowTimeStamp 1003.0 the result is FileOpenTime plus
        // 2.5 seconds; AddSeconds throws if the result falls outside the DateTime range.
        var rowDateTimeStamp = DateTime.MinValue;
        if (!Double.IsNaN(FileOpenTimeStamp) && !Double.IsNaN(rowTimeStamp))
        {
            var totalSeconds = rowTimeStamp - FileOpenTimeStamp;
            rowDateTimeStamp = FileOpenTime.AddSeconds(totalSeconds);
        }
        return rowDateTimeStamp;
    }

    public static LegacyBackgroundLogData ParseFile(string filePath, IEnumerable<LogDataDefinition> dataDefinitions, ILogger<LegacyBackgroundLogData> logger)
    {
        var backgroundLogData = new LegacyBackgroundLogData();

        // The flags are set in order: header line found, [Data] marker found, label row read; a
        // line is treated as data only after all three are set.
        var stage1Done = false;
        var stage2Done = false;
        var stage3Done = false;
        // Counts every physical line from 1, header lines included, so logged numbers match the
        // file.
        var lineNumber = 0;
        // ReadLines streams lazily, so the file stays open until the loop ends; if the file ends
        // before [Data] or the label row, the result has no labels or frames.
        foreach (var line in File.ReadLines(filePath))
        {
            lineNumber++;
            if (!stage1Done)
            {
                if (line.StartsWith("FILEOPENTIME"))
                {
                    // Expects text such as "FILEOPENTIME, 12.5" followed by whitespace and date
                    // text; the timestamp group takes only digits and dots, so a sign or exponent
                    // makes the match fail.
                    var match = Regex.Match(line, @"FILEOPENTIME,\s*(?<timestamp>[\d\.]+)\s+(?<date>.+)");
                    if (match.Success)
                    {
                        var dateString = match.Groups["date"].Value.Trim();
                        var timestampString = match.Groups["timestamp"].Value.Trim();
                        // If the number does not parse, FileOpenTimeStamp stays NaN.
                        if (Double.TryParse(timestampString, NumberStyles.Float, CultureInfo.InvariantCulture, out var fileOpenTimeStamp))
                        {
                            backgroundLogData.FileOpenTimeStamp = fileOpenTimeStamp;
                        }
                        // Tries a month-first US reading before falling back to the current
                        // culture.
                        if (DateTime.TryParse(dateString, new CultureInfo("en-US"), DateTimeStyles.None, out var fileOpenTime))
                        {
                            backgroundLogData.FileOpenTime = fileOpenTime;
                        }
                        else if (DateTime.TryParse(dateString, out fileOpenTime))
                        {
                            backgroundLogData.FileOpenTime = fileOpenTime;
                        }
                    }
                    // Set whether or not the regex matched, so a malformed header line is not
                    // retried and the header values keep their defaults.
                    stage1Done = true;
                }
            }
            else if (!stage2Done)
            {
                // Exact, case-sensitive match; surrounding whitespace keeps this stage waiting.
                if (line.Equals("[Data]"))
                {
                    stage2Done = true;
                }
            }
            else if (!stage3Done)
            {
                // Splits on bare commas with no quote handling or trimming, so each label must
                // match a definition name exactly.
                backgroundLogData._labels.AddRange(line.Split(','));
                stage3Done = true;
            }
            else
            {
                // Exceptions thrown by ConvertLineToDataFrame, such as an unparsable timestamp or
                // an unknown label, are not caught here and end the whole parse.
                var dataFrame = ConvertLineToDataFrame(line, backgroundLogData.FileOpenTime, backgroundLogData.FileOpenTimeStamp, backgroundLogData.Labels, dataDefinitions, logger);
                if (dataFrame == null)
                {
                    // A null frame means a value failed to parse; the row is dropped and parsing
                    // continues.
                    logger.LogError($"Unable to parse line {lineNumber}");
                }
                else
                {
                    backgroundLogData._frames.Add(dataFrame);
                }
            }
        }

        return backgroundLogData;
    }

    public static LogDataFrame? ConvertLineToDataFrame(
        string csvLine,
        DateTime fileOpenTime,
        double fileOpenTimeStamp,
        IReadOnlyList<string> labels,
        IEnumerable<LogDataDefinition> dataDefinitions,
        ILogger<LegacyBackgroundLogData> logger)
    {
        var result = new LogDataFrame();
        // Field 0 must be the timestamp counter; "NaN" parses and yields DateTime.MinValue.
        var values = csvLine.Split(',');

        // TimeStamp
        var timeStamp = double.Parse(values[0], CultureInfo.InvariantCulture);
        result.TimeStamp = DateTime.MinValue;
        if (!Double.IsNaN(fileOpenTimeStamp) && !Double.IsNaN(timeStamp))
        {
            var totalSeconds = timeStamp - fileOpenTimeStamp;
            result.TimeStamp = fileOpenTime.AddSeconds(totalSeconds);
        }

        var dataDefinitionLookup = new Dictionary<string, LogDataDefinition>(StringComparer.Ordinal);
        foreach (var definition in dataDefinitions)
        {
            dataDefinitionLookup[definition.Name] = definition;
        }

        // Fields start at index 1 because index 0 is the timestamp; the shorter of values and
        // labels bounds the loop, so extra fields are ignored and missing trailing fields are left
        // out of the frame.
        for (int i = 1; i < values.Length && i < labels.Count; i++)
        {
            var label = labels[i];

            // *Sometimes a single value is going to be empty. Rather than trying to salvage this value
            //  or zero it out, just skip it and move on.
            if (string.IsNullOrEmpty(values[i]))
            {
                continue;
            }

            // find data def for label
            var dataDefinition = dataDefinitions.FirstOrDefault(d => d.Name == label);
            // This throw is outside the try block, so an unknown label propagates to the caller
            // instead of returning null.
            if (dataDefinition == null)
            {
                throw new Exception($"Could not find {label} in data dictionary.");
            }
            try
            {

                // Each value is boxed as the type its definition declares; out-of-range text such
                // as 256 for Unsigned8 raises OverflowException, which is caught below.
                switch (dataDefinition.DataType)
                {
                    case LogDataDefinitionType.Unsigned8:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = byte.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Signed8:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = sbyte.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Unsigned16:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = ushort.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Signed16:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = short.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Unsigned32:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = uint.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Signed32:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = int.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Unsigned64:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = ulong.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Signed64:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = long.Parse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture) });
                        break;
                    // Float types accept decimals and exponents but not thousands separators,
                    // while the integer types reject any decimal point.
                    case LogDataDefinitionType.Float32:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = float.Parse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture) });
                        break;
                    case LogDataDefinitionType.Float64:
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = double.Parse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture) });
                        break;
                    default:
                        // Types not listed above are parsed with default number styles and stored
                        // as double.
                        var num = double.Parse(values[i], CultureInfo.InvariantCulture);
                        result.Values.Add(new LogDataItem { Id = dataDefinition.Id, Value = num });
                        break;
                }
            }
            catch (Exception ex)
            {
                // One bad field discards the whole frame, including values already added for
                // earlier columns.
                logger.LogError($"Unable to parse '{values[i]}' as {dataDefinition.DataType.ToString()} - {ex}");
                return null;
            }
        }

        return result;
    }

    #endregion
}
