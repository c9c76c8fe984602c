/*
 * Counts requests reported through start and stop callbacks, keeping running totals, the in-flight
 * count and its peak, timestamps, and details of the last, last slow and longest request. Each
 * stop is also grouped under a route key in which numeric and GUID path segments are collapsed,
 * and counted per route for the whole run and for the current window. Scalars change through
 * Interlocked while string and status details share one lock. CaptureSnapshot reads everything and
 * swaps out the window map, so each snapshot's recent routes cover only the time since the
 * previous one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Cysano.NCube.Diagnostics;

/// <summary>
/// 请求级活跃度统计追踪器。
/// </summary>
public sealed class RequestActivityTracker
{
    /// <summary>慢请求阈值（毫秒）。</summary>
    public int SlowRequestThresholdMilliseconds { get; set; } = 3000;

    /// <summary>
    /// Starts minus stops, so OnRequestStart and OnRequestStop must be called in pairs for this to
    /// return to 0.
    /// </summary>
    private long _activeRequests;
    private long _peakActiveRequests;
    private long _totalRequests;
    private long _completedRequests;
    private long _failedRequests;
    private long _slowRequests;
    /// <summary>
    /// Timestamps are DateTime ticks held in a long so Interlocked can write them; 0 means the
    /// event has not happened and reads back as null.
    /// </summary>
    private long _lastRequestStartedTicks;
    private long _lastRequestFinishedTicks;
    private long _lastSuccessTicks;
    private long _lastFailureTicks;
    private long _lastSlowRequestTicks;
    private long _maxRequestElapsedMilliseconds;
    /// <summary>
    /// Strings and status codes cannot be set together atomically, so these fields are written and
    /// read only under _metadataLock.
    /// </summary>
    private string _lastRequestMethod;
    private string _lastRequestPath;
    private int _lastRequestStatusCode;
    private string _lastSlowRequestPath;
    private string _lastSlowRequestMethod;
    private int _lastSlowRequestStatusCode;
    private long _lastSlowRequestElapsedMilliseconds;
    private string _maxRequestPath;
    private string _maxRequestMethod;

    /// <summary>
    /// Replaced wholesale by CaptureSnapshot; holds route counters since the last snapshot, while
    /// _overallRouteStats is never reset.
    /// </summary>
    private ConcurrentDictionary<string, RequestRouteCounter> _windowRouteStats = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, RequestRouteCounter> _overallRouteStats = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _metadataLock = new();

    /// <summary>请求开始回调。</summary>
    public void OnRequestStart(string method, string path)
    {
        // The value returned by the increment is this request's own in-flight count, used for the
        // peak instead of rereading a field other threads may have changed.
        var active = Interlocked.Increment(ref _activeRequests);
        Interlocked.Increment(ref _totalRequests);
        // DateTime.Now is local time; ReadDateTime later rebuilds it with an unspecified kind.
        Interlocked.Exchange(ref _lastRequestStartedTicks, DateTime.Now.Ticks);
        UpdatePeakActiveRequests(active);

        lock (_metadataLock)
        {
            _lastRequestMethod = method;
            _lastRequestPath = path;
        }
    }

    /// <summary>请求结束回调。</summary>
    public void OnRequestStop(string method, string path, int statusCode, long elapsedMilliseconds, bool failed)
    {
        Interlocked.Decrement(ref _activeRequests);
        Interlocked.Increment(ref _completedRequests);
        Interlocked.Exchange(ref _lastRequestFinishedTicks, DateTime.Now.Ticks);

        var routeKey = NormalizeRoute(method, path);
        // Any 5xx status counts as a failure even when failed is false; 4xx responses count as
        // successes.
        if (failed || statusCode >= 500)
        {
            Interlocked.Increment(ref _failedRequests);
            Interlocked.Exchange(ref _lastFailureTicks, DateTime.Now.Ticks);
        }
        else
        {
            Interlocked.Exchange(ref _lastSuccessTicks, DateTime.Now.Ticks);
        }

        // Stop overwrites the last method and path that start set, and adds the status code.
        lock (_metadataLock)
        {
            _lastRequestMethod = method;
            _lastRequestPath = path;
            _lastRequestStatusCode = statusCode;
        }

        // At or over the threshold counts as slow: with the default 3000, a 3000 ms request is
        // slow and 2999 ms is not.
        if (elapsedMilliseconds >= SlowRequestThresholdMilliseconds)
        {
            Interlocked.Increment(ref _slowRequests);
            Interlocked.Exchange(ref _lastSlowRequestTicks, DateTime.Now.Ticks);

            lock (_metadataLock)
            {
                _lastSlowRequestMethod = method;
                _lastSlowRequestPath = path;
                _lastSlowRequestStatusCode = statusCode;
                _lastSlowRequestElapsedMilliseconds = elapsedMilliseconds;
            }
        }

        UpdateMaxRequest(elapsedMilliseconds, method, path);

        // Same slow and failure rules as above, applied to the per-route counters.
        var isSlow = elapsedMilliseconds >= SlowRequestThresholdMilliseconds;
        var isFailed = failed || statusCode >= 500;

        // Route keys compare case-insensitively, so "/Orders/1" and "/orders/2" both land on "GET
        // /orders/{id}".
        var routeCounter = _overallRouteStats.GetOrAdd(routeKey, key => new RequestRouteCounter(key));
        routeCounter.Record(elapsedMilliseconds, isFailed, isSlow);

        var windowCounter = _windowRouteStats.GetOrAdd(routeKey, key => new RequestRouteCounter(key));
        windowCounter.Record(elapsedMilliseconds, isFailed, isSlow);
    }

    /// <summary>捕获当前快照并重置窗口统计。</summary>
    public RequestActivitySnapshot CaptureSnapshot()
    {
        // Swapping in an empty map resets the window without locking OnRequestStop; the old map is
        // summarized below.
        var windowRoutes = Interlocked.Exchange(
            ref _windowRouteStats,
            new ConcurrentDictionary<string, RequestRouteCounter>(StringComparer.OrdinalIgnoreCase));

        // The lock keeps each group of details consistent with itself, such as a last slow path
        // with its own status and elapsed time; the Interlocked counters are read one by one and
        // may move while the snapshot is built.
        lock (_metadataLock)
        {
            // TopSlowRoutes draws from the whole run, keeps only routes with a slow request, and
            // orders by longest request then slow count, at most 5. RecentRouteSummaries takes
            // every route of the ended window with no filter, longest then highest average, at
            // most 5.
            return new RequestActivitySnapshot
            {
                ActiveRequests = Interlocked.Read(ref _activeRequests),
                PeakActiveRequests = Interlocked.Read(ref _peakActiveRequests),
                TotalRequests = Interlocked.Read(ref _totalRequests),
                CompletedRequests = Interlocked.Read(ref _completedRequests),
                FailedRequests = Interlocked.Read(ref _failedRequests),
                SlowRequests = Interlocked.Read(ref _slowRequests),
                LastRequestStartedAt = ReadDateTime(_lastRequestStartedTicks),
                LastRequestFinishedAt = ReadDateTime(_lastRequestFinishedTicks),
                LastSuccessAt = ReadDateTime(_lastSuccessTicks),
                LastFailureAt = ReadDateTime(_lastFailureTicks),
                LastRequestMethod = _lastRequestMethod,
                LastRequestPath = _lastRequestPath,
                LastRequestStatusCode = _lastRequestStatusCode,
                LastSlowRequestAt = ReadDateTime(_lastSlowRequestTicks),
                LastSlowRequestMethod = _lastSlowRequestMethod,
                LastSlowRequestPath = _lastSlowRequestPath,
                LastSlowRequestStatusCode = _lastSlowRequestStatusCode,
                LastSlowRequestElapsedMilliseconds = _lastSlowRequestElapsedMilliseconds,
                MaxRequestElapsedMilliseconds = Interlocked.Read(ref _maxRequestElapsedMilliseconds),
                MaxRequestMethod = _maxRequestMethod,
                MaxRequestPath = _maxRequestPath,
                SlowRequestThresholdMilliseconds = SlowRequestThresholdMilliseconds,
                TopSlowRoutes = _overallRouteStats.Values
                    .Select(counter => counter.ToSummary())
                    .Where(summary => summary.SlowRequestCount > 0)
                    .OrderByDescending(summary => summary.MaxElapsedMilliseconds)
                    .ThenByDescending(summary => summary.SlowRequestCount)
                    .Take(5)
                    .ToArray(),
                RecentRouteSummaries = windowRoutes.Values
                    .Select(counter => counter.ToSummary())
                    .OrderByDescending(summary => summary.MaxElapsedMilliseconds)
                    .ThenByDescending(summary => summary.AverageElapsedMilliseconds)
                    .Take(5)
                    .ToArray()
            };
        }
    }

    /// <summary>
    /// Compare-exchange loop that only ever raises the peak; if another thread changes it between
    /// read and exchange, the loop rereads and retries.
    /// </summary>
    private void UpdatePeakActiveRequests(long activeRequests)
    {
        while (true)
        {
            var current = Interlocked.Read(ref _peakActiveRequests);
            if (activeRequests <= current)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _peakActiveRequests, activeRequests, current) == current)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The method and path are set only by the thread that won the compare-exchange, and only while
    /// its value is still the stored maximum, so they describe the request that set it.
    /// </summary>
    private void UpdateMaxRequest(long elapsedMilliseconds, string method, string path)
    {
        while (true)
        {
            var current = Interlocked.Read(ref _maxRequestElapsedMilliseconds);
            if (elapsedMilliseconds <= current)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _maxRequestElapsedMilliseconds, elapsedMilliseconds, current) == current)
            {
                lock (_metadataLock)
                {
                    // A larger maximum stored meanwhile keeps its own method and path.
                    if (Interlocked.Read(ref _maxRequestElapsedMilliseconds) == elapsedMilliseconds)
                    {
                        _maxRequestMethod = method;
                        _maxRequestPath = path;
                    }
                }

                return;
            }
        }
    }

    /// <summary>
    /// Method is upper-cased, or "?" if blank; the path is split on '/' with empty parts dropped,
    /// each GUID segment becomes {guid} and each segment that parses as a long becomes {id}.
    /// Example: "get" with "//users/42/" gives "GET /users/{id}", and a blank or "/" path gives
    /// "GET /".
    /// </summary>
    private static string NormalizeRoute(string method, string path)
    {
        var normalizedMethod = string.IsNullOrWhiteSpace(method) ? "?" : method.ToUpperInvariant();
        var normalizedPath = string.IsNullOrWhiteSpace(path) ? "/" : path;
        var segments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return normalizedMethod + " /";
        }

        var projected = new string[segments.Length];
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            // The GUID test runs first, so a 32-digit segment, too long for a long, becomes
            // {guid}.
            if (Guid.TryParse(segment, out _))
            {
                projected[i] = "{guid}";
                continue;
            }

            // Signed values such as "-7" also parse, and become {id}.
            if (long.TryParse(segment, out _))
            {
                projected[i] = "{id}";
                continue;
            }

            projected[i] = segment;
        }

        return normalizedMethod + " /" + string.Join('/', projected);
    }

    /// <summary>
    /// Non-positive ticks are the unset field default, so they yield null instead of
    /// DateTime.MinValue.
    /// </summary>
    private static DateTime? ReadDateTime(long ticks)
    {
        if (ticks <= 0)
        {
            return null;
        }

        return new DateTime(ticks);
    }
}

/// <summary>
/// 请求级活跃度快照。
/// </summary>
public sealed class RequestActivitySnapshot
{
    public long ActiveRequests { get; init; }
    public long PeakActiveRequests { get; init; }
    public long TotalRequests { get; init; }
    public long CompletedRequests { get; init; }
    public long FailedRequests { get; init; }
    public long SlowRequests { get; init; }
    /// <summary>
    /// Null when the matching event has not happened since the tracker was created.
    /// </summary>
    public DateTime? LastRequestStartedAt { get; init; }
    public DateTime? LastRequestFinishedAt { get; init; }
    public DateTime? LastSuccessAt { get; init; }
    public DateTime? LastFailureAt { get; init; }
    public string LastRequestMethod { get; init; }
    public string LastRequestPath { get; init; }
    public int LastRequestStatusCode { get; init; }
    public DateTime? LastSlowRequestAt { get; init; }
    public string LastSlowRequestMethod { get; init; }
    public string LastSlowRequestPath { get; init; }
    public int LastSlowRequestStatusCode { get; init; }
    public long LastSlowRequestElapsedMilliseconds { get; init; }
    public long MaxRequestElapsedMilliseconds { get; init; }
    public string MaxRequestMethod { get; init; }
    public string MaxRequestPath { get; init; }
    public int SlowRequestThresholdMilliseconds { get; init; }
    /// <summary>
    /// Empty arrays, not null, when no route qualifies.
    /// </summary>
    public IReadOnlyList<RequestRouteSummary> TopSlowRoutes { get; init; } = Array.Empty<RequestRouteSummary>();
    public IReadOnlyList<RequestRouteSummary> RecentRouteSummaries { get; init; } = Array.Empty<RequestRouteSummary>();
}

/// <summary>
/// 请求路由摘要。
/// </summary>
public sealed class RequestRouteSummary
{
    public required string RouteKey { get; init; }
    public long RequestCount { get; init; }
    public long SlowRequestCount { get; init; }
    public long FailedRequestCount { get; init; }
    public long AverageElapsedMilliseconds { get; init; }
    public long MaxElapsedMilliseconds { get; init; }
}

/// <summary>
/// Lock-free per-route accumulator: Interlocked adds for counts and total, and a compare-exchange
/// loop for the maximum.
/// </summary>
internal sealed class RequestRouteCounter
{
    private long _requestCount;
    private long _slowRequestCount;
    private long _failedRequestCount;
    private long _totalElapsedMilliseconds;
    private long _maxElapsedMilliseconds;

    public RequestRouteCounter(string routeKey)
    {
        RouteKey = routeKey;
    }

    public string RouteKey { get; }

    /// <summary>
    /// Failure and slowness are decided by RequestActivityTracker and only counted here.
    /// </summary>
    public void Record(long elapsedMilliseconds, bool failed, bool slow)
    {
        Interlocked.Increment(ref _requestCount);
        Interlocked.Add(ref _totalElapsedMilliseconds, elapsedMilliseconds);

        if (failed)
        {
            Interlocked.Increment(ref _failedRequestCount);
        }

        if (slow)
        {
            Interlocked.Increment(ref _slowRequestCount);
        }

        // The maximum only rises; a lost compare-exchange rereads and retries until the stored
        // value is at least this one.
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
    /// Fields are read one at a time, so during concurrent stops the average and maximum may come
    /// from slightly different moments.
    /// </summary>
    public RequestRouteSummary ToSummary()
    {
        var requestCount = Interlocked.Read(ref _requestCount);
        var totalElapsed = Interlocked.Read(ref _totalElapsedMilliseconds);

        // Truncating integer division: 3 requests totalling 1000 ms give 333, and no requests give
        // 0.
        return new RequestRouteSummary
        {
            RouteKey = RouteKey,
            RequestCount = requestCount,
            SlowRequestCount = Interlocked.Read(ref _slowRequestCount),
            FailedRequestCount = Interlocked.Read(ref _failedRequestCount),
            AverageElapsedMilliseconds = requestCount > 0 ? totalElapsed / requestCount : 0,
            MaxElapsedMilliseconds = Interlocked.Read(ref _maxElapsedMilliseconds)
        };
    }
}
