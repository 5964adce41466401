/*
 * Writes data frames to monthly binary log files and reads them back. On the write path, each
 * frame is checked against the definitions given to SetDataDefinitions. It then becomes either a
 * sync frame holding every item or a delta frame holding only the items that changed since the
 * last write, is routed to the month's file chosen by sequence and schema, gets a header only when
 * that file is new or empty, and is appended. On the read path, files are listed in month and
 * sequence order, each is classified and parsed, and full frames are rebuilt by replaying sync and
 * delta frames. The delta baseline, sync counter and file-name cache are shared, so the logging
 * and reading methods all run under one semaphore, and SetDataDefinitions must run before any
 * frame is logged.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// Instance state below is read and changed only while _lock is held by the logging and reading
/// methods; DeleteOldLogFiles and the static helpers take no lock themselves.
/// </summary>
public class BinaryBackgroundLogger : IBackgroundLogger
{
  // =========================
  // Fields and properties
  // =========================
  private readonly SemaphoreSlim _lock = new(1, 1);
  /// <summary>
  /// Number of previous calendar months kept besides the current one when old files are deleted;
  /// the settings value replaces this default in the constructor.
  /// </summary>
  private int MaxMonths { get; set; } = 2;
  /// <summary>
  /// File the previous frame went to; a different target, or the empty string set after a failure
  /// or schema change, forces the next frame to be a sync frame.
  /// </summary>
  private string LastLogFile { get; set; } = string.Empty;
  /// <summary>
  /// Delta baseline: the last written value for each item ID, replaced whole on a sync frame and
  /// updated per item on a delta frame.
  /// </summary>
  private IDictionary<ushort, LogDataItem> LastLogged { get; set; } = new Dictionary<ushort, LogDataItem>();
  private string LogsDirectory { get; set; } = string.Empty;
  /// <summary>
  /// Sync interval in frames; GenerateFrameToLog uses it as a modulo divisor on FramesSinceSync.
  /// </summary>
  private int SyncFrameEvery { get; set; } = 30;
  /// <summary>
  /// Counts frames since the last sync frame; it is set to zero on sync and then incremented, so it
  /// reads 1 right after a sync frame is built.
  /// </summary>
  private int FramesSinceSync { get; set; } = 0;
  private ILogger<BinaryBackgroundLogger> _logger;
  /// <summary>
  /// Current schema, written into the header of every new file and compared with existing headers
  /// to decide whether a file can be reused.
  /// </summary>
  private List<LogDataDefinition> _masterDefinitions = new();
  /// <summary>
  /// IDs from _masterDefinitions for quick lookup during frame validation; an empty set means no
  /// schema has been set.
  /// </summary>
  private HashSet<ushort> _masterIds = new();

  //caches for O(1) file name computation on each log
  private string _cachedMonthBase = string.Empty;
  /// <summary>
  /// Null means no target has been resolved; together with _cachedMonthBase it lets
  /// ResolveTargetFileName skip the directory scan while the month stays the same.
  /// </summary>
  private string _cachedTargetFileName = null!;
  /// <summary>
  /// Month key of the last cleanup run; it starts empty, so the first successful write in an
  /// instance always runs a cleanup.
  /// </summary>
  private string _lastCleanupMonth = string.Empty;

  // =========================
  // Static helpers
  // =========================
  public static string LogFileNamePrefix => "HealthMonitorLog-";

  public static string LogFileNameExtension => ".bin";

  /// <summary>
  /// Search pattern for Directory.GetFiles; it matches both plain monthly names and sequenced ones
  /// such as HealthMonitorLog-K.2.bin, which TryParseLogFileName then checks.
  /// </summary>
  public static string LogFileNamePattern => $"{LogFileNamePrefix}*{LogFileNameExtension}";

  // =========================
  // Constructor
  // =========================
  public BinaryBackgroundLogger(ILogger<BinaryBackgroundLogger> logger, IOptions<BinaryBackgroundLoggerSettings> settings)
  {
    _logger = logger;
    // Replaces environment variable references in the configured path with their values before the
    // path is used.
    LogsDirectory = Environment.ExpandEnvironmentVariables(settings.Value.LogsDirectory);
    // Settings values replace the field defaults of 30 frames and 2 months.
    SyncFrameEvery = settings.Value.SyncFrameEvery;
    MaxMonths = settings.Value.MaxMonths;
  }

  // =========================
  // Public APIs
  // =========================
  public void SetDataDefinitions(IEnumerable<LogDataDefinition> definitions)
  {
    // Checked before taking the lock, so a null argument throws without blocking.
    ArgumentNullException.ThrowIfNull(definitions);

    // Synchronous wait on the same semaphore the async methods use, so a schema change never
    // interleaves with a write or read in progress.
    _lock.Wait();
    try
    {
      // Copies the sequence into a new list, so later changes to the caller's collection do not
      // alter the schema.
      _masterDefinitions = new List<LogDataDefinition>(definitions);
      _masterIds = new HashSet<ushort>();
      // Duplicate IDs in the definitions collapse to one entry in the set; an empty collection
      // leaves the set empty, which ValidateFrameIds treats as no schema set.
      foreach (var def in _masterDefinitions)
      {
        _masterIds.Add(def.Id);
      }
      // Invalidate filename and month caches when schema changes
      _cachedMonthBase = string.Empty;
      _cachedTargetFileName = null!;
      // Clearing LastLogFile makes the next frame a sync frame, because any resolved file name
      // differs from the empty string.
      LastLogFile = string.Empty;
    }
    finally
    {
      _lock.Release();
    }
  }

  /// <summary>
  /// Builds the sequence 0 name for the timestamp's month; ResolveTargetFileName uses it only as
  /// the cache key for the month.
  /// </summary>
  public static string GetFileName(DateTime time)
  {
    return $"{LogFileNamePrefix}{time.ToString("yyyy-MM")}{LogFileNameExtension}";
  }

  /// <summary>
  /// Builds a log file name for a calendar month key and sequence (0 = legacy single file per month).
  /// </summary>
  public static string GetSequencedFileName(string monthKey, int sequence)
  {
    // Zero and negative sequences both give the plain name; for month key K, sequence 0 gives
    // HealthMonitorLog-K.bin and sequence 2 gives HealthMonitorLog-K.2.bin.
    if (sequence <= 0)
    {
      return $"{LogFileNamePrefix}{monthKey}{LogFileNameExtension}";
    }

    return $"{LogFileNamePrefix}{monthKey}.{sequence}{LogFileNameExtension}";
  }

  /// <summary>
  /// Parses <c>HealthMonitorLog-yyyy-MM</c> or <c>HealthMonitorLog-yyyy-MM.n</c> into month key and sequence.
  /// </summary>
  public static bool TryParseLogFileName(string fileName, out string monthKey, out int sequence)
  {
    monthKey = string.Empty;
    sequence = 0;
    // Strips any directory, so full paths and bare names are handled alike.
    string name = Path.GetFileName(fileName);
    if (!name.StartsWith(LogFileNamePrefix, StringComparison.Ordinal) ||
        !name.EndsWith(LogFileNameExtension, StringComparison.Ordinal))
    {
      return false;
    }

    // The range slice drops the prefix and the extension, leaving for example K or K.3.
    var core = name[LogFileNamePrefix.Length..^LogFileNameExtension.Length];
    // At most one dot is allowed: one part means sequence 0, two parts mean month and sequence,
    // and anything more, such as K.1.2, is rejected.
    var parts = core.Split('.');
    if (parts.Length == 1)
    {
      monthKey = parts[0];
      sequence = 0;
    }
    else if (parts.Length == 2)
    {
      monthKey = parts[0];
      // NumberStyles.None accepts digits only, so signs, spaces and separators make the name
      // invalid; HealthMonitorLog-K.-1.bin is rejected.
      if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out sequence))
      {
        return false;
      }
    }
    else
    {
      return false;
    }

    // The month key must parse exactly with the yyyy-MM format under the invariant culture; the
    // parsed date itself is discarded.
    return DateTime.TryParseExact(monthKey, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
      System.Globalization.DateTimeStyles.None, out _);
  }

  /// <summary>Returns every log file for binary loggers at <paramref name="logsDirectory"/> (unsorted).</summary>
  public static IEnumerable<string> GetAllLogFiles(string logsDirectory)
  {
    // A missing directory yields an empty result rather than an exception, so callers can run
    // before any file has been written.
    if (!Directory.Exists(logsDirectory))
    {
      return Array.Empty<string>();
    }

    // Names matching the pattern are not validated here; callers that need month and sequence
    // parse each name and skip those that fail.
    return Directory.GetFiles(logsDirectory, LogFileNamePattern);
  }

  /// <summary>Log files sorted by month key then sequence ascending.</summary>
  public static IReadOnlyList<string> GetAllLogFilesSorted(string logsDirectory)
  {
    var list = new List<(string MonthKey, int Sequence, string Path)>();
    foreach (var path in GetAllLogFiles(logsDirectory))
    {
      var name = Path.GetFileName(path);
      // Files whose names do not parse are left out of the sorted list, although GetAllLogFiles
      // still returns them.
      if (!TryParseLogFileName(name, out var monthKey, out var seq))
      {
        continue;
      }

      list.Add((monthKey, seq, path));
    }

    // Ordinal comparison orders the zero-padded yyyy-MM keys by calendar; sequences compare as
    // numbers, so K.10 sorts after K.2, and the plain K file (sequence 0) comes first.
    list.Sort((a, b) =>
    {
      var c = string.CompareOrdinal(a.MonthKey, b.MonthKey);
      return c != 0 ? c : a.Sequence.CompareTo(b.Sequence);
    });

    var result = new List<string>(list.Count);
    foreach (var t in list)
    {
      result.Add(t.Path);
    }

    return result;
  }

  /// <summary>
  /// Deletes log files whose month key falls outside the kept set; it takes no lock, and the
  /// logging methods call it while already holding _lock.
  /// </summary>
  public void DeleteOldLogFiles(DateTime currentTime, int maxMonths)
  {
    // keep the current month plus the N previous calendar months as named in file names
    var keepKeys = new HashSet<string>(StringComparer.Ordinal)
    {
      currentTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)
    };
    // With maxMonths 2 and current month K, the set holds K and the two months before it, three
    // keys in all; 0 or a negative value keeps only the current month.
    for (int i = 1; i <= maxMonths; i++)
    {
      var d = currentTime.AddMonths(-i);
      keepKeys.Add(d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
    }

    var allFiles = GetAllLogFiles(LogsDirectory);
    foreach (var filePath in allFiles)
    {
      string fileName = Path.GetFileName(filePath);
      // Files with unparseable names are never deleted here.
      if (!TryParseLogFileName(fileName, out var monthKey, out _))
      {
        continue;
      }

      if (!keepKeys.Contains(monthKey))
      {
        _logger.LogInformation(
          $"Deleting file {fileName} - Current date '{currentTime.ToShortDateString()}', max retention {maxMonths} months");
        // Every sequence file of a dropped month is removed, since only the month key is compared.
        File.Delete(filePath);
      }
    }
  }

  /// <summary>
  /// Chooses the file for a timestamp: the month's highest-sequence file if its header schema
  /// equals the current definitions, otherwise the next sequence, and sequence 0 when the month has
  /// no file yet.
  /// </summary>
  private string ResolveTargetFileName(DateTime timestamp)
  {
    var monthBase = GetFileName(timestamp);
    // Cache hit while the month is unchanged; files created or changed after the scan are not seen
    // until the month changes or SetDataDefinitions clears the cache.
    if (monthBase == _cachedMonthBase && _cachedTargetFileName != null)
    {
      return _cachedTargetFileName;
    }

    var monthKey = timestamp.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
    int bestSeq = -1;
    string? bestFileName = null;
    // Scans every file of the month and keeps the highest sequence; with K.bin and K.1.bin
    // present, this selects K.1.bin with bestSeq 1.
    foreach (var path in GetAllLogFiles(LogsDirectory))
    {
      var name = Path.GetFileName(path);
      if (!TryParseLogFileName(name, out var key, out var seq))
      {
        continue;
      }

      if (!string.Equals(key, monthKey, StringComparison.Ordinal))
      {
        continue;
      }

      if (seq > bestSeq)
      {
        bestSeq = seq;
        bestFileName = name;
      }
    }

    string fileNameToUse;
    if (bestFileName == null)
    {
      // No file exists for the month yet, so the plain name is used and EnsureHeaderWrittenAsync
      // later creates it with the current schema.
      fileNameToUse = GetSequencedFileName(monthKey, 0);
    }
    else
    {
      bool schemaMatches = false;
      try
      {
        // A null header, from an empty, truncated, malformed or foreign-magic file, leaves
        // schemaMatches false, so such a file is never appended to.
        var existingHeader = ReadLogFileHeader(Path.Combine(LogsDirectory, bestFileName));
        if (existingHeader != null)
        {
          schemaMatches = DefinitionsEqual(existingHeader.Definitions, _masterDefinitions);
        }
      }
      catch (UnsupportedLogFormatVersionException ex)
      {
        // A header from a newer major format cannot be compared, so the logger rolls to a new
        // sequence instead of failing the write; other exceptions from the read propagate.
        _logger.LogWarning(
          "Log file '{FilePath}' uses unsupported format version {Major}.{Minor} — rolling to a new sequence file.",
          ex.FilePath,
          ex.FormatVersionMajor,
          ex.FormatVersionMinor);
        schemaMatches = false;
      }

      // Example: if K.1.bin holds a different schema, bestSeq 1 gives K.2.bin, and the new file
      // gets its own header.
      fileNameToUse = schemaMatches
        ? bestFileName
        : GetSequencedFileName(monthKey, bestSeq + 1);
    }

    // Caches the result by month, including a rolled name whose file does not exist yet.
    _cachedMonthBase = monthBase;
    _cachedTargetFileName = fileNameToUse;
    return fileNameToUse;
  }

  /// <summary>
  /// Writes the header with the current format version and definitions only when the file is
  /// missing or empty, so appending to an existing file never inserts a second header.
  /// </summary>
  private async Task EnsureHeaderWrittenAsync(string fileName, CancellationToken cancellationToken)
  {
    var filePath = Path.Combine(LogsDirectory, fileName);
    if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
    {
      return;
    }

    // Creates the logs directory on first use and does nothing when it already exists.
    Directory.CreateDirectory(LogsDirectory);
    byte[] headerBytes = BinaryLogDataConverter.ToFileHeaderBytes(BinaryLogDataConverter.CurrentFormatVersionMajor, BinaryLogDataConverter.CurrentFormatVersionMinor, _masterDefinitions);
    // FileMode.Append creates the file if needed; FileShare.Read lets readers open it during the
    // write.
    await using var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read, bufferSize: 4096, useAsync: true);
    await fs.WriteAsync(headerBytes.AsMemory(), cancellationToken);
  }

  /// <summary>
  /// Runs before GenerateFrameToLog, so an invalid frame throws before the delta state or the sync
  /// counter changes.
  /// </summary>
  private void ValidateFrameIds(LogDataFrame frame)
  {
    if (_masterIds.Count == 0)
    {
      throw new InvalidOperationException("SetDataDefinitions must be called before logging frames.");
    }

    // Capacity hint from the item count; the set catches an ID that appears twice in one frame.
    var seen = new HashSet<ushort>(frame.Values.Count);
    foreach (var item in frame.Values)
    {
      if (!_masterIds.Contains(item.Id))
      {
        // Unknown IDs throw a dedicated exception that carries the ID and the frame timestamp.
        throw new UnknownLogDataIdException(item.Id, frame.TimeStamp);
      }

      if (!seen.Add(item.Id))
      {
        throw new ArgumentException($"Frame contains duplicate item ID {item.Id}.", nameof(frame));
      }
    }
  }

  /// <summary>
  /// Decides between a sync and a delta frame and updates the shared delta state; the caller must
  /// hold _lock and write the result, since the state changes before anything is written.
  /// </summary>
  private FrameToLog GenerateFrameToLog(LogDataFrame frame)
  {
    var fileNameToUse = ResolveTargetFileName(frame.TimeStamp);

    var forceSync = false;
    // A different item count means the ID set changed; with IDs unique per frame, equal counts and
    // every frame ID present in LastLogged mean the two sets are equal, which the delta branch
    // relies on for its indexer lookups.
    if (LastLogged.Count != frame.Values.Count)
    {
      forceSync = true;
    }
    else
    {
      foreach (var item in frame.Values)
      {
        if (!LastLogged.ContainsKey(item.Id))
        {
          forceSync = true;
          break;
        }
      }
    }

    // Periodic sync: with SyncFrameEvery 30, a sync leaves the counter at 1, frames at counts 1 to
    // 29 may be deltas, and the frame at count 30 is forced to sync, so a full frame appears at
    // least every 30 frames.
    if (FramesSinceSync % SyncFrameEvery == 0)
    {
      forceSync = true;
    }

    // A frame going to a different file starts with a sync frame, so replay of that file, which
    // starts from empty state in HydrateFrames, begins with every value.
    if (fileNameToUse != LastLogFile)
    {
      forceSync = true;
    }


    var binaryFrame = new BinaryDataFrame()
    {
      TimeStamp = frame.TimeStamp,
    };
    if (forceSync)
    {
      //log all the data in the frame
      LastLogged.Clear();
      foreach (var item in frame.Values)
      {
        // Add cannot meet an existing key here, because LastLogged was just cleared and
        // ValidateFrameIds rejected repeated IDs.
        LastLogged.Add(item.Id, item);
        binaryFrame.Values.Add(item);
      }

      binaryFrame.IsSyncFrame = true;
      FramesSinceSync = 0;
    }
    else
    {
      binaryFrame.IsSyncFrame = false;
      foreach (var item in frame.Values)
      {
        // Only items that differ from the stored value are written, with the != operator of
        // LogDataItem deciding what counts as a change; the indexer cannot miss because the ID
        // sets were shown equal above.
        if (LastLogged[item.Id] != item)
        {
          binaryFrame.Values.Add(item);
          LastLogged[item.Id] = item;
        }
      }
    }

    FramesSinceSync++;
    // Recorded before the write happens; the callers' catch blocks clear it again if the write
    // fails.
    LastLogFile = fileNameToUse;
    _logger.LogDebug("Generated frame {frame}", binaryFrame.ToString());
    return new FrameToLog(fileNameToUse, binaryFrame);
  }


  public async Task LogFrameAsync(LogDataFrame frame, CancellationToken cancellationToken = default)
  {
    // Cancellation while waiting for the lock throws before any state is touched, and the lock is
    // not released because it was never taken.
    await _lock.WaitAsync(cancellationToken);
    FrameToLog? frameToLog = null;
    try
    {
      // ValidateFrameIds throws while frameToLog is still null, so the catch filter below lets
      // such errors pass without resetting state that was never changed.
      ValidateFrameIds(frame);
      frameToLog = GenerateFrameToLog(frame);
      await EnsureHeaderWrittenAsync(frameToLog.FileName, cancellationToken);
      // write to the log file
      string filePath = Path.Combine(LogsDirectory, frameToLog.FileName);
      byte[] converted = BinaryLogDataConverter.ToBytes(frameToLog.Frame);

      // Use async file operations with FileShare.Read so the web app can read concurrently
      await using var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read, bufferSize: 4096, useAsync: true);
      await fs.WriteAsync(converted.AsMemory(), cancellationToken);

      // delete old log files - only run every month to avoid constant overhead
      var currentMonth = frame.TimeStamp.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
      // Cleanup runs whenever the frame's month differs from the last cleaned month, so with
      // ordered timestamps it runs once per month per instance; it is driven by frame timestamps,
      // not the clock.
      if (currentMonth != _lastCleanupMonth)
      {
        DeleteOldLogFiles(frame.TimeStamp, MaxMonths);
        _lastCleanupMonth = currentMonth;
      }
    }
    catch when (frameToLog != null)
    {
      // The delta state holds a frame that may not be written, so the next frame is a sync frame.
      LastLogFile = string.Empty;
      throw;
    }
    finally
    {
      _lock.Release();
    }
  }

  /// <summary>
  /// Appends a batch of frames to one file in a single write, after adding the header if the file
  /// is new or empty; all frames are serialised into one buffer first.
  /// </summary>
  private async Task WriteFramesAsync(string fileName, IEnumerable<BinaryDataFrame> frames, CancellationToken cancellationToken)
  {
    // only write header once when creating the file
    await EnsureHeaderWrittenAsync(fileName, cancellationToken);

    // write frames
    var allBytes = new List<byte>();
    foreach (var frame in frames)
    {
      allBytes.AddRange(BinaryLogDataConverter.ToBytes(frame));
    }

    string filePath = Path.Combine(LogsDirectory, fileName);

    // Use async file operations with FileShare.Read so the web app can read concurrently
    await using var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read, bufferSize: 4096, useAsync: true);
    await fs.WriteAsync(allBytes.ToArray().AsMemory(), cancellationToken);
  }

  /// <summary>
  /// Logs multiple frames asynchronously, writing them in batches grouped by target file.
  /// </summary>
  public async Task LogFramesAsync(IEnumerable<LogDataFrame> frames, CancellationToken cancellationToken = default)
  {
    await _lock.WaitAsync(cancellationToken);
    try
    {
      // Target file of the frames held in bufferedFrames; the first frame sets it.
      var currentFile = string.Empty;
      var bufferedFrames = new List<BinaryDataFrame>();
      DateTime lastTimestamp = default;

      foreach (var frame in frames)
      {
        // Cancellation is checked per frame; batches already flushed to earlier files stay
        // written.
        cancellationToken.ThrowIfCancellationRequested();

        ValidateFrameIds(frame);

        // Delta state is updated per frame before any write, which is why the catch below resets
        // LastLogFile.
        var frameToLog = GenerateFrameToLog(frame);
        lastTimestamp = frameToLog.Frame.TimeStamp;

        if (string.IsNullOrEmpty(currentFile))
        {
          currentFile = frameToLog.FileName;
        }

        // Flushes the batch when the target file changes, for example at a month boundary or a
        // schema roll, so each file gets one write per call.
        if (frameToLog.FileName != currentFile)
        {
          // rolled over to a new file, write the buffered frames to the old file
          if (bufferedFrames.Count > 0)
          {
            await WriteFramesAsync(currentFile, bufferedFrames, cancellationToken);
            bufferedFrames.Clear();
            currentFile = frameToLog.FileName;
          }
        }

        bufferedFrames.Add(frameToLog.Frame);
      }

      if (bufferedFrames.Count > 0)
      {
        // write the remaining buffered frames
        await WriteFramesAsync(currentFile, bufferedFrames, cancellationToken);
      }

      // The default value means no frame was processed, so an empty input skips cleanup; otherwise
      // the last frame's month drives it.
      if (lastTimestamp != default)
      {
        var currentMonth = lastTimestamp.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        if (currentMonth != _lastCleanupMonth)
        {
          DeleteOldLogFiles(lastTimestamp, MaxMonths);
          _lastCleanupMonth = currentMonth;
        }
      }
    }
    catch
    {
      // Buffered frames that were not written are in the delta state, so the next frame is a
      // sync frame.
      LastLogFile = string.Empty;
      throw;
    }
    finally
    {
      _lock.Release();
    }
  }

  /// <summary>
  /// In binary format, sync frames contain all data items ensuring that every frame can be hydrated with all items.
  /// </summary>
  private static IEnumerable<LogDataFrame> HydrateFrames(IEnumerable<BinaryLogFrameReadResult> frameResults)
  {
    // Running value per item ID, carried from frame to frame within one call; each call starts
    // empty.
    var state = new Dictionary<ushort, LogDataItem>();
    foreach (var binaryLogFrameReadResult in frameResults)
    {
      var binaryFrame = binaryLogFrameReadResult.Frame;
      // Frames that failed to parse are skipped and leave the state unchanged, so later delta
      // frames build on the last good values.
      if (binaryFrame == null)
      {
        continue;
      }

      if (binaryFrame.IsSyncFrame)
      {
        // Sync frames hold every item, so items missing from them are dropped from the state.
        state.Clear();
      }

      foreach (var item in binaryFrame.Values)
      {
        // Example: a sync frame {1:a, 2:b} followed by a delta {2:c} yields the hydrated frames
        // {1:a, 2:b} and {1:a, 2:c}.
        state[item.Id] = item;
      }

      var hydratedFrame = new LogDataFrame
      {
        TimeStamp = binaryFrame.TimeStamp
      };

      // Each yielded frame gets its own list of the items current at that point, while the item
      // objects are the ones taken from the read frames.
      foreach (var item in state.Values)
      {
        hydratedFrame.Values.Add(item);
      }

      // Lazy iterator: nothing runs until it is enumerated, and GetNewestStoredFrameAsync
      // enumerates it through Last().
      yield return hydratedFrame;
    }
  }

  /// <summary>Oldest frame from the earliest month file (lowest month then lowest sequence).</summary>
  public async Task<LogFrameReadResult?> GetOldestStoredFrameAsync(CancellationToken cancellationToken = default)
  {
    // Holds _lock for the whole read, so no write from this instance runs meanwhile; the
    // synchronous file work runs on a pool thread through Task.Run.
    await _lock.WaitAsync(cancellationToken);
    try
    {
      return await Task.Run(() =>
      {
        var orderedFiles = GetAllLogFilesSorted(LogsDirectory);

        foreach (var filePath in orderedFiles)
        {
          cancellationToken.ThrowIfCancellationRequested();
          var fileResult = ReadLogFile(filePath, cancellationToken);
          // Skips empty, legacy, unrecognised and frame-less files and moves on to the next
          // sequence or month.
          if (!IsReadableHeaderedFile(fileResult, filePath) || fileResult.FrameResults.Count <= 0)
          {
            continue;
          }

          // The first stored frame is returned as read, without hydration; if it failed to parse,
          // the method moves on to the next file.
          var binaryFrame = fileResult.FrameResults[0].Frame;
          if (binaryFrame == null)
          {
            continue;
          }

          // The definitions come from that file's header, which IsReadableHeaderedFile has checked
          // is not null.
          return new LogFrameReadResult(binaryFrame, fileResult.Header!.Definitions);
        }

        return null;
      }, cancellationToken);
    }
    finally
    {
      _lock.Release();
    }
  }

  /// <summary>Newest frame from the latest month file (highest month then highest sequence).</summary>
  public async Task<LogFrameReadResult?> GetNewestStoredFrameAsync(CancellationToken cancellationToken = default)
  {
    await _lock.WaitAsync(cancellationToken);
    try
    {
      return await Task.Run(() =>
      {
        var orderedFiles = GetAllLogFilesSorted(LogsDirectory);
        // Walks from the newest file backwards and stops at the first readable headered file.
        for (int i = orderedFiles.Count - 1; i >= 0; i--)
        {
          cancellationToken.ThrowIfCancellationRequested();
          var filePath = orderedFiles[i];
          var fileResult = ReadLogFile(filePath, cancellationToken);
          if (!IsReadableHeaderedFile(fileResult, filePath))
          {
            continue;
          }

          var frames = HydrateFrames(fileResult.FrameResults);
          // Replays the whole file and keeps its last hydrated frame, so the result carries every
          // current item, not only the last delta.
          return new LogFrameReadResult(frames.Last(), fileResult.Header!.Definitions);
        }

        return null;
      }, cancellationToken);
    }
    finally
    {
      _lock.Release();
    }
  }

  public async Task<long> GetSizeOfStoredDataAsync(CancellationToken cancellationToken = default)
  {
    await _lock.WaitAsync(cancellationToken);

    try
    {
      return await Task.Run(() =>
      {
        // Sums the lengths of every file matching the pattern, including files whose names fail to
        // parse.
        long totalSize = 0;
        var allFiles = GetAllLogFiles(LogsDirectory);

        foreach (var filePath in allFiles)
        {
          cancellationToken.ThrowIfCancellationRequested();
          var fileInfo = new FileInfo(filePath);
          totalSize += fileInfo.Length;
        }

        return totalSize;
      }, cancellationToken);
    }
    finally
    {
      _lock.Release();
    }
  }

  /// <summary>
  /// Returns frames between the two times, inclusive, grouped into segments of consecutive files
  /// that share the same definitions.
  /// </summary>
  public async Task<IReadOnlyList<LogDataSegment>> GetFramesAsync(DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default)
  {
    await _lock.WaitAsync(cancellationToken);
    try
    {
      return await Task.Run<IReadOnlyList<LogDataSegment>>(() =>
      {
        var orderedFiles = GetAllLogFilesSorted(LogsDirectory);
        if (orderedFiles.Count <= 0)
        {
          return Array.Empty<LogDataSegment>();
        }

        // Files are first filtered by month key, inclusive at both ends, so only months that can
        // hold matching frames are read.
        var startKey = startTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        var endKey = endTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

        var segments = new List<LogDataSegment>();
        IReadOnlyList<LogDataDefinition>? currentDefinitions = null;
        var currentFrames = new List<LogDataFrame>();

        foreach (var filePath in orderedFiles)
        {
          cancellationToken.ThrowIfCancellationRequested();

          var name = Path.GetFileName(filePath);
          if (!TryParseLogFileName(name, out var monthKey, out _))
          {
            continue;
          }

          if (string.CompareOrdinal(monthKey, startKey) < 0 || string.CompareOrdinal(monthKey, endKey) > 0)
          {
            continue;
          }

          var fileResult = ReadLogFile(filePath, cancellationToken);
          if (!IsReadableHeaderedFile(fileResult, filePath))
          {
            continue;
          }

          var definitions = fileResult.Header!.Definitions;
          // Example: K.bin with schema A, K.1.bin with B and the next month's file with B give two
          // segments, A with K.bin's frames and B with the frames of the other two files.
          if (currentDefinitions == null)
          {
            currentDefinitions = definitions;
          }
          else if (!DefinitionsEqual(currentDefinitions, definitions))
          {
            // A segment is emitted only if it gathered frames; a schema whose files held nothing
            // in range is dropped.
            if (currentFrames.Count > 0)
            {
              segments.Add(new LogDataSegment(currentDefinitions!, currentFrames));
              currentFrames = new List<LogDataFrame>();
            }

            currentDefinitions = definitions;
          }

          foreach (var frameResult in fileResult.FrameResults)
          {
            // Errors are only logged here; HydrateFrames skips those frames and continues with the
            // rest of the file.
            if (frameResult.Error != null)
            {
              _logger.LogWarning(
                "Error reading binary log frame {frameIndex} at offset {fileOffset} in {filePath}: {message}",
                frameResult.FrameIndex,
                frameResult.FileOffset,
                filePath,
                frameResult.Error.Message);
            }
          }

          // Every frame in the file is hydrated before the time filter, since delta frames before
          // startTime still carry values that later frames need.
          var dataFrames = HydrateFrames(fileResult.FrameResults);
          foreach (var dataFrame in dataFrames)
          {
            if (dataFrame.TimeStamp >= startTime && dataFrame.TimeStamp <= endTime)
            {
              currentFrames.Add(dataFrame);
            }
          }
        }

        // Emits the last open segment.
        if (currentFrames.Count > 0 && currentDefinitions != null)
        {
          segments.Add(new LogDataSegment(currentDefinitions, currentFrames));
        }

        return segments;
      }, cancellationToken);
    }
    finally
    {
      _lock.Release();
    }
  }

  /// <summary>
  /// Only headered files with a parsed header are read further; Empty files and any other kind fall
  /// to default and are skipped without a warning.
  /// </summary>
  private bool IsReadableHeaderedFile(BinaryLogFileReadResult fileResult, string filePath)
  {
    switch (fileResult.Kind)
    {
      case BinaryLogFileKind.Headered:
        return fileResult.Header != null;
      case BinaryLogFileKind.LegacyHeaderless:
        _logger.LogWarning("Skipping legacy headerless log file {filePath}", filePath);
        return false;
      case BinaryLogFileKind.Unrecognized:
        _logger.LogWarning("Skipping unrecognized log file {filePath}", filePath);
        return false;
      default:
        return false;
    }
  }

  /// <summary>
  /// Compares schemas by ID, ignoring order; each ID must match in DataType and Name, and a null
  /// Name equals an empty one.
  /// </summary>
  private static bool DefinitionsEqual(IReadOnlyList<LogDataDefinition> a, IReadOnlyList<LogDataDefinition> b)
  {
    // The same list instance needs no scan.
    if (ReferenceEquals(a, b))
    {
      return true;
    }

    // Equal counts plus every ID of b found in a, with matching data type and name, make the lists
    // equal.
    if (a.Count != b.Count)
    {
      return false;
    }

    var byIdA = new Dictionary<ushort, LogDataDefinition>();
    foreach (var def in a)
    {
      byIdA[def.Id] = def;
    }

    foreach (var defB in b)
    {
      if (!byIdA.TryGetValue(defB.Id, out var defA))
      {
        return false;
      }

      if (defA.DataType != defB.DataType)
      {
        return false;
      }

      if (!string.Equals(defA.Name ?? string.Empty, defB.Name ?? string.Empty, System.StringComparison.Ordinal))
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>
  /// Reads only the preamble and definitions list from the start of a file, without loading frames;
  /// it returns null for an empty, short, foreign or malformed header and throws for a newer major
  /// format version.
  /// </summary>
  public static BinaryLogFileHeader? ReadLogFileHeader(string filePath)
  {
    // FileMode.Open throws FileNotFoundException when the file does not exist.
    using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    if (fileStream.Length == 0)
    {
      return null;
    }

    var preambleSize = BinaryLogDataConverter.FileHeaderPreambleSize;
    if (fileStream.Length < preambleSize)
    {
      return null;
    }

    byte[] preambleBytes = new byte[preambleSize];
    // With throwOnEndOfStream false, ReadAtLeast returns the count read so far instead of
    // throwing, so a short file gives null below.
    int preambleRead = fileStream.ReadAtLeast(preambleBytes, preambleSize, throwOnEndOfStream: false);
    if (preambleRead < preambleSize)
    {
      return null;
    }

    var preamble = BinaryLogDataConverter.ParseFileHeaderPreamble(preambleBytes);
    if (preamble.Magic != BinaryLogDataConverter.FileHeaderMagic)
    {
      return null;
    }

    // Only a newer major version is rejected; a newer minor version with the same major is parsed
    // as usual.
    if (preamble.FormatVersionMajor > BinaryLogDataConverter.CurrentFormatVersionMajor)
    {
      throw new UnsupportedLogFormatVersionException(preamble.FormatVersionMajor, preamble.FormatVersionMinor, filePath);
    }

    // A negative list length from the preamble is treated as no usable header.
    if (preamble.DefinitionsListLength < 0)
    {
      return null;
    }

    var definitionsBytes = new byte[preamble.DefinitionsListLength];
    int defRead = fileStream.ReadAtLeast(definitionsBytes, preamble.DefinitionsListLength, throwOnEndOfStream: false);
    if (defRead < preamble.DefinitionsListLength)
    {
      return null;
    }

    // Parse failures in the definitions list are reported as null, which ResolveTargetFileName
    // treats as a schema mismatch.
    try
    {
      return BinaryLogDataConverter.ParseFileHeader(preamble, definitionsBytes);
    }
    catch (FormatException)
    {
      return null;
    }
  }

  /// <summary>
  /// Loads the whole file and classifies it as Empty, Headered, LegacyHeaderless or Unrecognized;
  /// only Headered results carry a header and frames.
  /// </summary>
  public static BinaryLogFileReadResult ReadLogFile(string filePath, CancellationToken cancellationToken = default)
  {
    var fileBytes = File.ReadAllBytes(filePath);
    if (fileBytes.Length == 0)
    {
      return new BinaryLogFileReadResult(BinaryLogFileKind.Empty, null, Array.Empty<BinaryLogFrameReadResult>());
    }

    // Files shorter than four bytes, and then files shorter than the preamble, are unrecognised;
    // the legacy frame check below only runs once a full preamble is present.
    if (fileBytes.Length < 4)
    {
      return new BinaryLogFileReadResult(BinaryLogFileKind.Unrecognized, null, Array.Empty<BinaryLogFrameReadResult>());
    }

    if (fileBytes.Length < BinaryLogDataConverter.FileHeaderPreambleSize)
    {
      return new BinaryLogFileReadResult(BinaryLogFileKind.Unrecognized, null, Array.Empty<BinaryLogFrameReadResult>());
    }

    var preamble = BinaryLogDataConverter.ParseFileHeaderPreamble(fileBytes.AsSpan(0, BinaryLogDataConverter.FileHeaderPreambleSize));
    if (preamble.Magic == BinaryLogDataConverter.FileHeaderMagic)
    {
      if (preamble.FormatVersionMajor > BinaryLogDataConverter.CurrentFormatVersionMajor)
      {
        throw new UnsupportedLogFormatVersionException(preamble.FormatVersionMajor, preamble.FormatVersionMinor, filePath);
      }

      int defListStart = BinaryLogDataConverter.FileHeaderPreambleSize;
      // The definitions list must lie inside the file; a negative length, or one running past the
      // end, marks the file unrecognised rather than partly parsed.
      if (preamble.DefinitionsListLength < 0 || defListStart + preamble.DefinitionsListLength > fileBytes.Length)
      {
        return new BinaryLogFileReadResult(BinaryLogFileKind.Unrecognized, null, Array.Empty<BinaryLogFrameReadResult>());
      }

      BinaryLogFileHeader header;
      try
      {
        header = BinaryLogDataConverter.ParseFileHeader(
          preamble,
          fileBytes.AsSpan(defListStart, preamble.DefinitionsListLength));
      }
      catch (FormatException)
      {
        return new BinaryLogFileReadResult(BinaryLogFileKind.Unrecognized, null, Array.Empty<BinaryLogFrameReadResult>());
      }

      // Frames start right after the definitions list.
      int frameStart = defListStart + preamble.DefinitionsListLength;
      var frames = ParseFrames(fileBytes, frameStart, header.Definitions, cancellationToken);
      return new BinaryLogFileReadResult(BinaryLogFileKind.Headered, header, frames);
    }

    // A file that starts with a frame type value instead of the header magic was written without a
    // header; it is reported, but its frames are not parsed.
    if (preamble.Magic == BinaryLogDataConverter.SyncFrameId || preamble.Magic == BinaryLogDataConverter.DeltaFrameId)
    {
      return new BinaryLogFileReadResult(BinaryLogFileKind.LegacyHeaderless, null, Array.Empty<BinaryLogFrameReadResult>());
    }

    return new BinaryLogFileReadResult(BinaryLogFileKind.Unrecognized, null, Array.Empty<BinaryLogFrameReadResult>());
  }

  /// <summary>
  /// Walks frames from startPosition, each a fixed-size header followed by a payload of the length
  /// the header gives, recording offset and index per frame; parsing stops at the first truncated
  /// or unreadable frame.
  /// </summary>
  private static IReadOnlyList<BinaryLogFrameReadResult> ParseFrames(
    byte[] fileBytes,
    int startPosition,
    IEnumerable<LogDataDefinition> dictionary,
    CancellationToken cancellationToken)
  {
    var results = new List<BinaryLogFrameReadResult>();
    var currentPosition = startPosition;
    var frameIndex = 0;

    while (currentPosition < fileBytes.Length)
    {
      cancellationToken.ThrowIfCancellationRequested();

      long frameStart = currentPosition;
      int trailing = fileBytes.Length - currentPosition;
      // Fewer bytes than a header remain, so the leftover bytes go to ParseFrameHeader, are
      // reported as IncompleteHeader, and parsing ends.
      if (trailing < BinaryLogDataConverter.FrameHeaderSize)
      {
        var partialHeader = BinaryLogDataConverter.ParseFrameHeader(fileBytes.AsSpan(currentPosition, trailing));
        results.Add(new BinaryLogFrameReadResult(
          null,
          partialHeader,
          new BinaryLogFrameReadError(
            BinaryLogFrameReadErrorKind.IncompleteHeader,
            $"Frame header is {trailing} bytes but must be {BinaryLogDataConverter.FrameHeaderSize} bytes"),
          frameStart,
          frameIndex));
        break;
      }

      var headerSpan = fileBytes.AsSpan(currentPosition, BinaryLogDataConverter.FrameHeaderSize);
      currentPosition += BinaryLogDataConverter.FrameHeaderSize;

      var header = BinaryLogDataConverter.ParseFrameHeader(headerSpan);
      int? plen = header.PayloadLength;
      // A null length means the header could not be parsed, so the frame's end is unknown and the
      // walk stops.
      if (plen == null)
      {
        results.Add(new BinaryLogFrameReadResult(
          null,
          header,
          new BinaryLogFrameReadError(
            BinaryLogFrameReadErrorKind.ParseError,
            "Frame payload length could not be parsed"),
          frameStart,
          frameIndex));
        break;
      }

      // A negative length cannot be skipped either, so it also ends the walk.
      if (plen.Value < 0)
      {
        results.Add(new BinaryLogFrameReadResult(
          null,
          header,
          new BinaryLogFrameReadError(
            BinaryLogFrameReadErrorKind.NotEnoughDataAvailable,
            $"Header indicates negative payload length of {header.PayloadLength}"),
          frameStart,
          frameIndex));
        break;
      }

      int payloadLength = plen.Value;

      // Clips the payload to the bytes that remain; with 10 bytes left after the header and a
      // payload length of 16, available is 10.
      int available = Math.Min(
          payloadLength,
          fileBytes.Length - currentPosition);

      var payloadSpan = fileBytes.AsSpan(currentPosition, available);
      currentPosition += available;

      // ParseFrame receives even a clipped payload, and its result is copied with the file offset
      // and frame index filled in.
      var frameResult = (BinaryLogDataConverter.ParseFrame(headerSpan, payloadSpan, dictionary)) with
      {
        FileOffset = frameStart,
        FrameIndex = frameIndex
      };

      results.Add(frameResult);
      frameIndex++;

      // A clipped payload means the file ends mid-frame, so nothing more can follow.
      if (available < payloadLength)
      {
        break;
      }
    }

    return results;
  }

  /// <summary>
  /// Internal record for writing frames
  /// </summary>
  private class FrameToLog
  {
    /// <summary>
    /// Pairs a built frame with the file it must be appended to; both are set in the constructor,
    /// so the null! initial value is never seen by callers.
    /// </summary>
    public BinaryDataFrame Frame { get; set; } = null!;
    public string FileName { get; set; } = string.Empty;

    public FrameToLog(string fileName, BinaryDataFrame frame)
    {
      FileName = fileName;
      Frame = frame;
    }
  }
}
