/*
 * Writes formatted log lines to a size-capped file in one directory and rolls older content into
 * numbered files; a logger provider hands every category a logger that shares the one
 * ServerFileLog. Each write takes a lock, opens the stream on first use, rotates when the next
 * line would pass the cap, and on an IO or access failure closes the stream so the next write
 * reopens it.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Rolling incident log file. It captures the runtime's own diagnostics without depending on
/// an administrator's Windows event-log configuration; the stock console provider writes
/// nothing when no console exists, as under a hidden Windows service.
/// </summary>
internal sealed class ServerFileLog : IDisposable
{
    internal const string FileName = "server.log";

    private readonly string _directory;
    private readonly long _maximumFileBytes;
    private readonly int _maximumFiles;
    private readonly object _gate = new();
    private FileStream? _stream;

    public ServerFileLog(string directory, long maximumFileBytes = 10 * 1024 * 1024, int maximumFiles = 5)
    {
        _directory = directory;
        // The floors keep the cap at least 1024 bytes and at least one file, so a zero or negative
        // argument cannot turn rotation off.
        _maximumFileBytes = Math.Max(1024, maximumFileBytes);
        _maximumFiles = Math.Max(1, maximumFiles);
    }

    public void Write(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);

        lock (_gate)
        {
            try
            {
                var stream = OpenForWriting(bytes.Length);
                stream.Write(bytes);
                stream.Flush();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A locked or unwritable diagnostic file must not take down the caller.
                Close();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
            Close();
    }

    private FileStream OpenForWriting(int nextWrite)
    {
        var path = Path.Combine(_directory, FileName);

        if (_stream == null)
        {
            Directory.CreateDirectory(_directory);
            _stream = Open(path);
        }

        // The Length > 0 test lets a line larger than the cap go into an empty file instead of
        // rotating on every write; with a 1024-byte cap, a 1000-byte file and a 30-byte line, the
        // file rotates first.
        if (_stream.Length > 0 && _stream.Length + nextWrite > _maximumFileBytes)
        {
            Close();
            Rotate(path);
            _stream = Open(path);
        }

        return _stream;
    }

    /// <summary>
    /// The share flags let other processes read the live file, and delete it, while this stream
    /// holds it open.
    /// </summary>
    private static FileStream Open(string path) =>
        new(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);

    private void Rotate(string current)
    {
        // With five files, server.4.log is dropped, 3 moves to 4, 2 to 3, 1 to 2, then server.log
        // becomes server.1.log, leaving the live file plus four numbered ones.
        File.Delete(Numbered(_maximumFiles - 1));

        for (var index = _maximumFiles - 2; index >= 1; index--)
        {
            var source = Numbered(index);

            if (File.Exists(source))
                File.Move(source, Numbered(index + 1), overwrite: true);
        }

        if (_maximumFiles > 1)
            File.Move(current, Numbered(1), overwrite: true);
        else
            File.Delete(current);
    }

    private string Numbered(int index) => Path.Combine(_directory, $"{Path.GetFileNameWithoutExtension(FileName)}.{index}.log");

    private void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }
}

internal sealed class ServerFileLoggerProvider(ServerFileLog file) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new Logger(file, categoryName);

    public void Dispose()
    {
    }

    internal static string Line(LogLevel level, string category, string message) =>
        $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {Label(level)} {category}: {message}";

    private static string Label(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        LogLevel.Critical => "crit",
        _ => "none",
    };

    private sealed class Logger(ServerFileLog file, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so no scope data reaches the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var message = formatter(state, exception);
            // The exception's full text, stack trace included, follows the message on its own
            // line.
            if (exception != null) message += Environment.NewLine + exception;

            file.Write(Line(logLevel, category, message));
        }
    }
}
