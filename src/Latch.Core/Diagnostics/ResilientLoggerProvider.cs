using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Latch.Core.Diagnostics;

/// <summary>
/// Logging that may never take the host with it.
///
/// <para>
/// Every call into the wrapped provider and the loggers it creates is guarded. A failure
/// is swallowed where it happens, not re-raised later and louder: a logger that cannot be
/// created becomes a null logger, and a log call that throws is dropped.
/// </para>
/// </summary>
public sealed class ResilientLoggerProvider : ILoggerProvider
{
    private readonly ILoggerProvider _inner;

    public ResilientLoggerProvider(ILoggerProvider inner) => _inner = inner;

    public ILogger CreateLogger(string categoryName)
    {
        try
        {
            // Each logger is wrapped, so failures from later calls are also contained, not just
            // from creating it.
            return new ResilientLogger(_inner.CreateLogger(categoryName));
        }
        catch (Exception)
        {
            // The category still gets a working ILogger; its output is simply dropped.
            return NullLogger.Instance;
        }
    }

    public void Dispose()
    {
        try
        {
            // Exceptions from the inner Dispose are swallowed so that host shutdown carries on.
            _inner.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private sealed class ResilientLogger(ILogger inner) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            try
            {
                return inner.BeginScope(state);
            }
            catch (Exception)
            {
                // A null scope is allowed by ILogger, and callers dispose it with "using" without
                // trouble.
                return null;
            }
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            try
            {
                return inner.IsEnabled(logLevel);
            }
            catch (Exception)
            {
                // Reporting disabled means callers skip formatting and do not call Log.
                return false;
            }
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            try
            {
                inner.Log(logLevel, eventId, state, exception, formatter);
            }
            catch (Exception)
            {
                // A log call must never throw into its caller.
            }
        }
    }
}
