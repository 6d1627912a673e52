/*
 * Collects log messages from any thread into a size-capped collection that the UI can bind to.
 * Each logger formats and truncates its message, then hands it to the provider. The provider puts
 * it in a concurrent queue and posts at most one background flush at a time to the Avalonia UI
 * thread. That flush moves queued entries into the observable collection, dropping the oldest once
 * it is full. An entry that arrives while 500 are already waiting is discarded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Services;

public record LogEntry(DateTimeOffset Timestamp, LogLevel Level, string Category, string Message);

public sealed class InMemoryLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// InMemoryLogger.Log cuts longer messages to this many characters and appends "...".
    /// </summary>
    internal const int MaxMessageLength = 500;
    /// <summary>
    /// Limit on entries waiting for the UI thread; AddEntry drops new entries past it instead of
    /// letting the queue grow.
    /// </summary>
    private const int PendingQueueCapacity = 500;

    private readonly ObservableCollection<LogEntry> _entries = new();
    private readonly ReadOnlyObservableCollection<LogEntry> _readOnlyEntries;
    private readonly ConcurrentQueue<LogEntry> _pendingEntries = new();
    private readonly int _maxEntries;

    /// <summary>
    /// Count of queued entries, changed only through Interlocked so AddEntry can reserve a slot
    /// before it enqueues.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// 1 while a FlushPending post is outstanding and 0 otherwise, so producers post one flush
    /// rather than one per entry.
    /// </summary>
    private int _flushScheduled;

    public ReadOnlyObservableCollection<LogEntry> Entries => _readOnlyEntries;

    /// <summary>
    /// maxEntries caps the visible collection; once it is reached, AppendEntry removes the oldest
    /// item for each one it adds.
    /// </summary>
    public InMemoryLoggerProvider(int maxEntries = 2000)
    {
        _maxEntries = maxEntries;
        _readOnlyEntries = new ReadOnlyObservableCollection<LogEntry>(_entries);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new InMemoryLogger(this, categoryName);
    }

    public void Clear()
    {
        // Drain pending items so they don't reappear after the UI thread processes them
        while (_pendingEntries.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingCount);
        }

        // The collection is changed only on the UI thread, where FlushPending also runs, so Clear
        // runs inline when already there and is posted otherwise.
        if (Dispatcher.UIThread.CheckAccess())
        {
            _entries.Clear();
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                _entries.Clear();
            });
        }
    }

    internal void AddEntry(LogEntry entry)
    {
        // A slot is reserved by incrementing first, and the increment is undone if it went past
        // the limit; with 500 pending, the increment gives 501 and the entry is dropped.
        if (Interlocked.Increment(ref _pendingCount) > PendingQueueCapacity)
        {
            Interlocked.Decrement(ref _pendingCount);
            return;
        }

        _pendingEntries.Enqueue(entry);

        // Only the caller that switches the flag from 0 to 1 posts a flush; every other caller
        // relies on that pending flush to pick up its entry.
        if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) == 0)
        {
            Dispatcher.UIThread.Post(FlushPending, DispatcherPriority.Background);
        }
    }

    private void FlushPending()
    {
        // The flag is reset before draining, so an entry enqueued during the loop is either
        // dequeued here or causes a fresh post instead of waiting for the next log call.
        Interlocked.Exchange(ref _flushScheduled, 0);

        while (_pendingEntries.TryDequeue(out var entry))
        {
            Interlocked.Decrement(ref _pendingCount);
            AppendEntry(entry);
        }
    }

    private void AppendEntry(LogEntry entry)
    {
        // With maxEntries 2000 and 2000 entries present, index 0 is removed before the add, so the
        // count stays at 2000.
        if (_entries.Count >= _maxEntries)
        {
            _entries.RemoveAt(0);
        }

        _entries.Add(entry);
    }

    public void Dispose() { }
}

internal sealed class InMemoryLogger : ILogger
{
    private readonly InMemoryLoggerProvider _provider;
    private readonly string _shortCategory;

    public InMemoryLogger(InMemoryLoggerProvider provider, string categoryName)
    {
        _provider = provider;
        _shortCategory = GetShortCategory(categoryName);
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Every level except None is recorded; no minimum level is applied here.
        return logLevel != LogLevel.None;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        string message = formatter(state, exception);

        if (exception is not null)
        {
            // Only the exception's type name and message are kept, not its stack trace or inner
            // exceptions.
            message = $"{message} | {exception.GetType().Name}: {exception.Message}";
        }

        if (message.Length > InMemoryLoggerProvider.MaxMessageLength)
        {
            // A 620-character message becomes its first 500 characters plus "...", which is 503
            // characters.
            message = string.Concat(message.AsSpan(0, InMemoryLoggerProvider.MaxMessageLength), "...");
        }

        var entry = new LogEntry(DateTimeOffset.Now, logLevel, _shortCategory, message);
        _provider.AddEntry(entry);
    }

    private static string GetShortCategory(string categoryName)
    {
        var lastDot = categoryName.LastIndexOf('.');
        // "DesktopClient.Services.UpnpManager" becomes "UpnpManager"; a name without a dot is kept
        // whole.
        return lastDot >= 0 ? categoryName[(lastDot + 1)..] : categoryName;
    }
}
