/*
 * Records the level and formatted text of each log call, so Count can later match a level plus a
 * substring. Scopes are not tracked, and every level is enabled.
 */
using Microsoft.Extensions.Logging;

namespace BRIRIREX.Tests.HealthMonitor;

/// <summary>
/// Keeps what is logged, to count the messages a rule writes.
/// </summary>
public sealed class ListLogger<T> : ILogger<T>
{
    public List<(LogLevel Level, string Message)> Entries { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Locked because services log from their own threads while tests call Count.
        lock (Entries)
            Entries.Add((logLevel, formatter(state, exception)));
    }

    public int Count(LogLevel level, string text)
    {
        lock (Entries)
            return Entries.Count(e => e.Level == level && e.Message.Contains(text));
    }
}
