using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Logging;

namespace evneRix.Desktop;

/// <summary>One log record, timestamped when it was logged. Immutable.</summary>
public sealed record LogLine(DateTime Time, LogLevel Level, string Category, string Message);

/// <summary>
/// Any <c>ILogger</c> output → a queue that a diagnostics endpoint drains.
/// </summary>
/// <remarks>
/// Also tees every line to <c>{exe dir}/evneRix.log</c>, opened in append
/// mode and shared for read/write so other processes can read it while the
/// app runs. Open/IO failures become "no file logging"; the queue keeps
/// filling either way.
/// Use <see cref="CreateLogger"/> to receive log messages and <see cref="Drain"/> to collect them.
/// </remarks>
public sealed class UiLogSink() : ILoggerProvider
{
    /// <summary>Opens the log file for appending, sharing read/write so other
    /// processes can still read it.</summary>
    private static StreamWriter? OpenFile()
    {
        try
        {
            return new StreamWriter(
                new FileStream(
                    Path.Combine(AppContext.BaseDirectory, "evneRix.log"),
                    FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite))
            { AutoFlush = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unwritable location — run unlogged rather than refuse to start.
            return null;
        }
    }

    /// <summary>
    /// Unbounded: lines accumulate until Drain is called, and nothing caps the queue if no one
    /// drains.
    /// </summary>
    private readonly ConcurrentQueue<LogLine> _pending = new();
    private readonly StreamWriter? _file = OpenFile();

    private void Write(LogLine line)
    {
        // Enqueue before the file check so the queue fills even when file logging is off or
        // failing.
        _pending.Enqueue(line);
        if (_file is null) return;
        // The lock serializes whole lines from concurrent loggers so they never interleave in the
        // file; the queue itself needs no lock.
        lock (_file)
        {
            try
            {
                // Level is left-padded to 11 characters, the width of "Information", so categories
                // line up.
                _file.WriteLine($"[{line.Time:yyyy-MM-dd HH:mm:ss.fff}] {line.Level,-11} {line.Category}: {line.Message}");
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // Log-disk full or handle already gone (shutdown racing late
                // logs) — drop this line rather than let a logging call take
                // down whatever the app was doing.
            }
        }
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new SinkLogger(this, ShortName(categoryName));

    /// <summary>Take and clear everything logged since the last drain, oldest first.</summary>
    public List<LogLine> Drain()
    {
        var drained = new List<LogLine>();
        // Lines enqueued while draining may be included or left for the next drain; each line is
        // returned exactly once.
        while (_pending.TryDequeue(out var line))
            drained.Add(line);
        return drained;
    }

    /// <inheritdoc />
    public void Dispose() => _file?.Dispose();

    // Last component only: "evneRix.AI.DebugLlm" → "DebugLlm".
    private static string ShortName(string category)
    {
        // A name with no dot stays whole; a trailing dot yields an empty name, since the range
        // starts past the end.
        int i = category.LastIndexOf('.');
        return i < 0 ? category : category[(i + 1)..];
    }

    private sealed class SinkLogger(UiLogSink sink, string category) : ILogger
    {
        /// <summary>
        /// Every real level passes; filtering by level is left to the logging configuration above
        /// this provider.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        /// <summary>
        /// Scopes are not recorded, so scope state never appears in the lines.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                                Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Stamp the time here, when the line is logged, not when it is drained.
            var message = formatter(state, exception);
            // The exception's full text, including stack trace, is appended on its own line.
            if (exception is not null) message += Environment.NewLine + exception;
            sink.Write(new LogLine(DateTime.Now, logLevel, category, message));
        }
    }
}
