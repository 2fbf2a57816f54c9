using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Extensions.Options;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Wraps the Windows Event Log logger provider with exception boundaries.
/// EventLogLogger.Log invokes source-creation logic inside the caller's catch
/// handler. If that creation fails, ILogger.Log itself fails and can replace the
/// original ASP.NET Core request exception with its secondary exception.
/// </summary>
[ProviderAlias("EventLog")]
internal sealed class ResilientEventLogLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly ILoggerProvider inner;

    public ResilientEventLogLoggerProvider(ILoggerProvider inner)
    {
        this.inner = inner;
    }

    internal ILoggerProvider Inner => inner;

    [SupportedOSPlatform("windows")]
    public static void Install(ILoggingBuilder logging, LogLevel minimum)
    {
        // Only providers registered by implementation type are matched; a factory-registered
        // EventLogLoggerProvider has no ImplementationType and is left in place.
        var existing = logging.Services
            .Where(service =>
                service.ServiceType == typeof(ILoggerProvider)
                && service.ImplementationType == typeof(EventLogLoggerProvider))
            .ToList();

        // When the event log was never added, nothing is wrapped and no filter is registered.
        if (existing.Count == 0) return;

        // Removing the originals first keeps each event from being written twice, once unwrapped.
        foreach (var service in existing) logging.Services.Remove(service);

        logging.Services.AddSingleton<ILoggerProvider>(services =>
            new ResilientEventLogLoggerProvider(
                new EventLogLoggerProvider(services.GetRequiredService<IOptions<EventLogSettings>>())));

        // The filter is keyed on the wrapper's type, so it still applies after the inner provider
        // is hidden behind it.
        logging.AddFilter<ResilientEventLogLoggerProvider>(level => level >= minimum);
    }

    public ILogger CreateLogger(string categoryName)
        => new Logger(inner.CreateLogger(categoryName));

    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        // Scopes reach the inner provider only through this call; without forwarding, scope data
        // would be lost from event-log entries.
        if (inner is ISupportExternalScope supportsScopes)
            supportsScopes.SetScopeProvider(scopeProvider);
    }

    public void Dispose() => inner.Dispose();

    private sealed class Logger : ILogger
    {
        private readonly ILogger inner;

        public Logger(ILogger inner)
        {
            this.inner = inner;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            // A null scope is allowed by the ILogger contract, so callers still work when the
            // inner scope fails.
            try { return inner.BeginScope(state); }
            catch (Exception) { return null; }
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Reporting disabled on failure lets callers skip building messages that could not be
            // written.
            try { return inner.IsEnabled(logLevel); }
            catch (Exception) { return false; }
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
                // Console/debug logging remains active. Never let diagnostic log
                // persistence become the application failure reported to clients.
            }
        }
    }
}
