/*
 * Times method calls and keeps per-method counts of calls, slow calls and failures, with total and
 * longest elapsed time. MethodActivityProbe and the extension methods open a MethodActivityScope,
 * whose stopwatch is handed to MethodActivityTracker.Record on dispose. Record updates two
 * case-insensitive maps of MethodActivityCounter, one for the whole run and one for the current
 * window. CaptureSnapshot swaps out the window map, so each call to it reports only calls recorded
 * since the previous one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NewLife.Model;
using Cysano.Infrastructure;

namespace Cysano.NCube.Diagnostics;

/// <summary>
/// 方法级活跃度统计追踪器。
/// </summary>
public sealed class MethodActivityTracker
{
    /// <summary>慢方法阈值（毫秒）。</summary>
    public int SlowMethodThresholdMilliseconds { get; set; } = 500;

    /// <summary>
    /// Not readonly because CaptureSnapshot replaces the whole map; it holds counters only for
    /// calls since the last snapshot, while _overallMethodStats is never reset.
    /// </summary>
    private ConcurrentDictionary<string, MethodActivityCounter> _windowMethodStats = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, MethodActivityCounter> _overallMethodStats = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>记录一次方法执行。</summary>
    public void Record(string methodKey, long elapsedMilliseconds, bool failed)
    {
        // The threshold is read on every call, so a change applies to later calls only; under the
        // default, a call taking exactly 500 ms counts as slow.
        var isSlow = elapsedMilliseconds >= SlowMethodThresholdMilliseconds;

        // Keys compare case-insensitively, so "Svc.Load" and "svc.load" share one counter, which
        // keeps the spelling of the one stored first.
        var overallCounter = _overallMethodStats.GetOrAdd(methodKey, key => new MethodActivityCounter(key));
        overallCounter.Record(elapsedMilliseconds, failed, isSlow);

        var windowCounter = _windowMethodStats.GetOrAdd(methodKey, key => new MethodActivityCounter(key));
        windowCounter.Record(elapsedMilliseconds, failed, isSlow);
    }

    /// <summary>捕获当前快照并重置窗口统计。</summary>
    public MethodActivitySnapshot CaptureSnapshot()
    {
        // Swapping in an empty map starts the next window without locking Record; the old map is
        // summarized below.
        var windowSummaries = Interlocked.Exchange(
            ref _windowMethodStats,
            new ConcurrentDictionary<string, MethodActivityCounter>(StringComparer.OrdinalIgnoreCase));

        // TopSlowMethods draws from the whole run and keeps only methods with a slow or failed
        // call, longest maximum first, then most slow calls, at most 8. RecentMethodSummaries
        // draws from the ended window and also admits a method whose longest call reached 100 ms,
        // so a 120 ms maximum with no failures appears there but not in the top list; ties fall
        // back to the higher average.
        return new MethodActivitySnapshot
        {
            SlowMethodThresholdMilliseconds = SlowMethodThresholdMilliseconds,
            TopSlowMethods = _overallMethodStats.Values
                .Select(counter => counter.ToSummary())
                .Where(summary => summary.SlowCount > 0 || summary.FailedCount > 0)
                .OrderByDescending(summary => summary.MaxElapsedMilliseconds)
                .ThenByDescending(summary => summary.SlowCount)
                .Take(8)
                .ToArray(),
            RecentMethodSummaries = windowSummaries.Values
                .Select(counter => counter.ToSummary())
                .Where(summary => summary.MaxElapsedMilliseconds >= 100 || summary.FailedCount > 0 || summary.SlowCount > 0)
                .OrderByDescending(summary => summary.MaxElapsedMilliseconds)
                .ThenByDescending(summary => summary.AverageElapsedMilliseconds)
                .Take(8)
                .ToArray()
        };
    }
}

/// <summary>
/// 方法级活跃度快照。
/// </summary>
public sealed class MethodActivitySnapshot
{
    /// <summary>
    /// Copied from the tracker at capture time, so readers know which threshold classified
    /// SlowCount.
    /// </summary>
    public int SlowMethodThresholdMilliseconds { get; init; }
    public IReadOnlyList<MethodActivitySummary> TopSlowMethods { get; init; } = Array.Empty<MethodActivitySummary>();
    public IReadOnlyList<MethodActivitySummary> RecentMethodSummaries { get; init; } = Array.Empty<MethodActivitySummary>();
}

/// <summary>
/// 方法级活跃度摘要。
/// </summary>
public sealed class MethodActivitySummary
{
    public required string MethodKey { get; init; }
    public long Count { get; init; }
    public long SlowCount { get; init; }
    public long FailedCount { get; init; }
    public long AverageElapsedMilliseconds { get; init; }
    public long MaxElapsedMilliseconds { get; init; }
}

/// <summary>
/// Lock-free accumulator for one method key; every field changes only through Interlocked, so
/// Record can run on many threads at once.
/// </summary>
internal sealed class MethodActivityCounter
{
    private long _count;
    private long _slowCount;
    private long _failedCount;
    private long _totalElapsedMilliseconds;
    private long _maxElapsedMilliseconds;

    public MethodActivityCounter(string methodKey)
    {
        MethodKey = methodKey;
    }

    public string MethodKey { get; }

    /// <summary>
    /// Failure and slowness are decided by the caller and only counted here.
    /// </summary>
    public void Record(long elapsedMilliseconds, bool failed, bool slow)
    {
        Interlocked.Increment(ref _count);
        Interlocked.Add(ref _totalElapsedMilliseconds, elapsedMilliseconds);

        if (failed)
        {
            Interlocked.Increment(ref _failedCount);
        }

        if (slow)
        {
            Interlocked.Increment(ref _slowCount);
        }

        // The stored maximum only rises: if another thread stores a larger value between the read
        // and the compare-exchange, the exchange fails and the loop rereads, stopping once the
        // stored value is at least this one.
        while (true)
        {
            var current = Interlocked.Read(ref _maxElapsedMilliseconds);
            if (elapsedMilliseconds <= current)
            {
                break;
            }

            if (Interlocked.CompareExchange(ref _maxElapsedMilliseconds, elapsedMilliseconds, current) == current)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Each field is read separately, so a summary taken while Record runs may mix values from
    /// slightly different moments.
    /// </summary>
    public MethodActivitySummary ToSummary()
    {
        var count = Interlocked.Read(ref _count);
        var totalElapsed = Interlocked.Read(ref _totalElapsedMilliseconds);

        // The average is truncating integer division: 3 calls totalling 250 ms give 83, and no
        // calls give 0 rather than a division by zero.
        return new MethodActivitySummary
        {
            MethodKey = MethodKey,
            Count = count,
            SlowCount = Interlocked.Read(ref _slowCount),
            FailedCount = Interlocked.Read(ref _failedCount),
            AverageElapsedMilliseconds = count > 0 ? totalElapsed / count : 0,
            MaxElapsedMilliseconds = Interlocked.Read(ref _maxElapsedMilliseconds)
        };
    }
}

/// <summary>
/// 方法级活跃度探针，提供显式与便捷追踪入口。
/// </summary>
public static class MethodActivityProbe
{
    /// <summary>显式开始一个方法级探针范围。</summary>
    public static MethodActivityScope Begin(
        string name = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "")
    {
        // The tracker can be null; the scope then still times the call but records nothing.
        return new MethodActivityScope(ResolveTracker(), BuildName(name, memberName, filePath));
    }

    /// <summary>包裹无返回值方法。</summary>
    public static void Track(
        Action action,
        string name = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "")
    {
        // The scope is disposed as the method leaves, after the catch block has marked it failed,
        // so the recorded entry carries the failure; the exception is rethrown unchanged.
        using var scope = Begin(name, memberName, filePath);
        try
        {
            action();
        }
        catch
        {
            scope.MarkFailed();
            throw;
        }
    }

    /// <summary>包裹带返回值方法。</summary>
    public static T Track<T>(
        Func<T> action,
        string name = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "")
    {
        using var scope = Begin(name, memberName, filePath);
        try
        {
            return action();
        }
        catch
        {
            scope.MarkFailed();
            throw;
        }
    }

    /// <summary>包裹异步无返回值方法。</summary>
    public static async Task TrackAsync(
        Func<Task> action,
        string name = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "")
    {
        // The scope stays open across the await, so the elapsed time covers the whole task, and a
        // faulted or cancelled task is also marked failed.
        using var scope = Begin(name, memberName, filePath);
        try
        {
            await action().ConfigureAwait(false);
        }
        catch
        {
            scope.MarkFailed();
            throw;
        }
    }

    /// <summary>包裹异步带返回值方法。</summary>
    public static async Task<T> TrackAsync<T>(
        Func<Task<T>> action,
        string name = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "")
    {
        using var scope = Begin(name, memberName, filePath);
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch
        {
            scope.MarkFailed();
            throw;
        }
    }

    /// <summary>
    /// Any exception from the container lookup becomes null, so a missing tracker never makes the
    /// wrapped call fail.
    /// </summary>
    private static MethodActivityTracker ResolveTracker()
    {
        try
        {
            return ObjectContainer.Provider.GetCysanoService<MethodActivityTracker>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An explicit name wins; otherwise member "Load" in file ".../OrderService.cs" gives
    /// "OrderService.Load", and with no usable file name only "Load" is used.
    /// </summary>
    private static string BuildName(string name, string memberName, string filePath)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return $"{fileName}.{memberName}";
        }

        return memberName;
    }
}

/// <summary>
/// 方法级活跃度扩展方法。
/// </summary>
public static class MethodActivityExtensions
{
    public static MethodActivityScope BeginMethodProbe(
        this object owner,
        [CallerMemberName] string memberName = "")
    {
        // Uses the runtime type's short name, or "Unknown" for a null owner; since this name is
        // never blank, Begin ignores its own caller-info arguments.
        var scopeName = $"{owner?.GetType().Name ?? "Unknown"}.{memberName}";
        return MethodActivityProbe.Begin(scopeName);
    }

    public static void TrackMethod(
        this object owner,
        Action action,
        [CallerMemberName] string memberName = "")
    {
        var scopeName = $"{owner?.GetType().Name ?? "Unknown"}.{memberName}";
        MethodActivityProbe.Track(action, scopeName);
    }

    public static T TrackMethod<T>(
        this object owner,
        Func<T> action,
        [CallerMemberName] string memberName = "")
    {
        var scopeName = $"{owner?.GetType().Name ?? "Unknown"}.{memberName}";
        return MethodActivityProbe.Track(action, scopeName);
    }

    public static Task TrackMethodAsync(
        this object owner,
        Func<Task> action,
        [CallerMemberName] string memberName = "")
    {
        var scopeName = $"{owner?.GetType().Name ?? "Unknown"}.{memberName}";
        return MethodActivityProbe.TrackAsync(action, scopeName);
    }

    public static Task<T> TrackMethodAsync<T>(
        this object owner,
        Func<Task<T>> action,
        [CallerMemberName] string memberName = "")
    {
        var scopeName = $"{owner?.GetType().Name ?? "Unknown"}.{memberName}";
        return MethodActivityProbe.TrackAsync(action, scopeName);
    }
}

/// <summary>
/// 方法级活跃度范围。
/// </summary>
public sealed class MethodActivityScope : IDisposable
{
    private readonly MethodActivityTracker _tracker;
    private readonly string _methodKey;
    private bool _failed;
    private bool _disposed;
    /// <summary>
    /// Starts when the scope is constructed, so timing begins at Begin.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    internal MethodActivityScope(MethodActivityTracker tracker, string methodKey)
    {
        _tracker = tracker;
        _methodKey = methodKey;
    }

    public void MarkFailed()
    {
        _failed = true;
    }

    public void Dispose()
    {
        // A second Dispose returns here, so one scope records at most one entry.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stopwatch.Stop();
        // Elapsed time is whole milliseconds, truncated, so a 0.9 ms call is recorded as 0.
        _tracker?.Record(_methodKey, _stopwatch.ElapsedMilliseconds, _failed);
    }
}
