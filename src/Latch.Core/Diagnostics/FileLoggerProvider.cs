using Microsoft.Extensions.Logging;

namespace Latch.Core.Diagnostics;

/// <summary>
/// A plain-text log file next to the app's other state, so a user can read what happened
/// without finding a console window that has already closed.
///
/// <para>
/// Bounded: when the file reaches <see cref="MaxBytes"/> it rolls, and at most three rolled
/// generations are kept. A synchronising tool that logs forever is a disk-filling bug.
/// </para>
///
/// <para>No dependency: one line, local time, category, level, message.</para>
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly Lock _gate = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, FileLogger> _loggers = new();
    private long _bytes;

    private const long MaxBytes = 8 * 1024 * 1024;

    /// <summary>Three rolled generations (<c>.1</c>, <c>.2</c>, <c>.3</c>) behind the live file.</summary>
    private const int Generations = 3;

    public FileLoggerProvider(string? path = null, long? maxBytes = null)
    {
        _path = path ?? DefaultPath;
        _maxBytes = maxBytes ?? MaxBytes;

        // A bare file name has no directory to create: it is written in the current one.
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        RollIfOversize();
        // Seeded from the file on disk so the limit counts text written by earlier runs.
        _bytes = File.Exists(_path) ? new FileInfo(_path).Length : 0;
    }

    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Latch", "agent.log");

    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, c => new FileLogger(this, c));

    /// <summary>
    /// Roll only when the file is already over the limit. A small log is never renamed at
    /// startup, so a user reading it does not find it vanish under them.
    /// </summary>
    private void RollIfOversize()
    {
        if (!File.Exists(_path) || new FileInfo(_path).Length <= _maxBytes)
            return;

        RollGenerations();
    }

    /// <summary>
    /// agent.log.3 ← agent.log.2 ← agent.log.1 ← agent.log, oldest discarded. Best effort — a
    /// file held by an editor or an antivirus scan cannot be renamed, and losing <i>a log</i>
    /// must never become what stops the agent.
    /// </summary>
    private void RollGenerations()
    {
        try
        {
            // Renamed from oldest to newest so that no generation is overwritten before it has
            // moved: .2 to .3, then .1 to .2.
            for (var i = Generations - 1; i >= 1; i--)
            {
                var from = $"{_path}.{i}";
                if (File.Exists(from))
                    File.Move(from, $"{_path}.{i + 1}", overwrite: true);
            }

            // Throws if the live file does not exist; only IOException is caught here.
            File.Move(_path, $"{_path}.1", overwrite: true);
        }
        catch (IOException)
        {
            // Locked elsewhere. The next writes simply append past the limit.
        }
    }

    internal void Write(string line)
    {
        using var _ = _gate.EnterScope();
        try
        {
            var text = line + Environment.NewLine;
            // Counts UTF-16 characters, not bytes, so non-ASCII text can push the file past the
            // limit.
            if (_bytes + text.Length > _maxBytes)
            {
                RollGenerations();
                // Reset even when the roll failed, so a locked file is not retried on every line.
                _bytes = 0;
            }

            File.AppendAllText(_path, text);
            _bytes += text.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log write must never take the process down.
        }
    }

    public void Dispose() => _loggers.Clear();

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>Debug and above.</summary>
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Debug;

        public void Log<TState>(
            LogLevel level,
            EventId id,
            TState state,
            Exception? error,
            Func<TState, Exception?, string> format)
        {
            if (!IsEnabled(level))
                return;

            var category = category_short();
            // Padded to 11 characters, the length of "Information", so the category column lines
            // up.
            var message = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-11} {category}: {format(state, error)}";
            if (error is not null)
                message += Environment.NewLine + error;

            provider.Write(message);
        }

        private string category_short() =>
            category.Split('.')[^1];
    }
}
