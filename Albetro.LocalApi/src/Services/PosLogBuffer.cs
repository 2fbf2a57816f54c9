using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The most recent log entries worth showing support, kept in memory until they are uploaded.
/// When full, the oldest entry gives way.
/// </summary>
public sealed class PosLogBuffer
{
    internal const int MaxMessageLength = 4000;
    internal const int MaxExceptionLength = 8000;

    private readonly int _capacity;
    private readonly Queue<(long Sequence, CentralTerminalLogEntry Entry)> _entries = new();
    private readonly Lock _lock = new();
    private long _sequence;

    public PosLogBuffer(int capacity) => _capacity = Math.Max(1, capacity);

    public void Add(CentralTerminalLogEntry entry)
    {
        lock (_lock)
        {
            if (_entries.Count >= _capacity)
                _entries.Dequeue();
            _entries.Enqueue((++_sequence, entry));
        }
    }

    /// <summary>
    /// The oldest entries, at most max, with the sequence of the last one; entries stay until
    /// RemoveThrough confirms their upload.
    /// </summary>
    internal (IReadOnlyList<CentralTerminalLogEntry> Entries, long Through) Peek(int max)
    {
        lock (_lock)
        {
            var taken = _entries.Take(max).ToList();
            return (taken.Select(x => x.Entry).ToList(), taken.Count == 0 ? 0 : taken[^1].Sequence);
        }
    }

    internal void RemoveThrough(long sequence)
    {
        lock (_lock)
        {
            while (_entries.Count > 0 && _entries.Peek().Sequence <= sequence)
                _entries.Dequeue();
        }
    }
}

/// <summary>
/// Feeds the buffer with warnings and errors from everywhere, and with the program's own
/// information messages.
/// </summary>
public sealed class PosLogBufferProvider(PosLogBuffer buffer) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new PosBufferLogger(buffer, categoryName);

    public void Dispose()
    {
    }

    private sealed class PosBufferLogger(PosLogBuffer buffer, string category) : ILogger
    {
        private readonly bool _own = category.StartsWith("Albetro.", StringComparison.Ordinal);

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && (logLevel >= LogLevel.Warning || (_own && logLevel >= LogLevel.Information));

        public void Log<TState>(
            LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            buffer.Add(new CentralTerminalLogEntry(
                DateTimeOffset.UtcNow,
                logLevel.ToString(),
                category,
                eventId.Id == 0 ? null : eventId.Id,
                Cut(formatter(state, exception), PosLogBuffer.MaxMessageLength),
                exception is null ? null : Cut(exception.ToString(), PosLogBuffer.MaxExceptionLength)));
        }

        private static string Cut(string value, int length) => value.Length <= length ? value : value[..length];
    }
}
