/*
 * Checks the host's method tracker, fresh request trackers and a host resource tracker: how method
 * probes count calls, slow runs and failures; how request paths collapse into route keys; where
 * the slow and failed lines fall; and that rates appear only from the second capture.
 */
using Cysano.NCube.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cysano.NCube.Tests;

[Collection("Host")]
public class DiagnosticsTests(HostFixture host)
{
    [Fact]
    public async Task Method_probes_record_into_the_host_tracker()
    {
        var tracker = host.Services.GetRequiredService<MethodActivityTracker>();
        // At 50 ms the 80 ms delay counts as slow; the tracker belongs to the host, so finally
        // resets it to 500.
        tracker.SlowMethodThresholdMilliseconds = 50;
        try
        {
            this.TrackMethod(() => { });
            await this.TrackMethodAsync(() => Task.Delay(80));
            Assert.Throws<InvalidOperationException>(() => this.TrackMethod(() => throw new InvalidOperationException()));

            // The key is class name, dot, method name, which here is
            // "DiagnosticsTests.Method_probes_record_into_the_host_tracker".
            var key = nameof(DiagnosticsTests) + "." + nameof(Method_probes_record_into_the_host_tracker);
            var recent = Assert.Single(tracker.CaptureSnapshot().RecentMethodSummaries, e => e.MethodKey == key);
            // One quick call, one slow call and one throwing call give a count of 3 with 1 slow
            // and 1 failed.
            Assert.Equal((3, 1, 1), (recent.Count, recent.SlowCount, recent.FailedCount));

            // A second capture no longer lists the method as recent but still keeps it among the
            // top slow methods.
            var next = tracker.CaptureSnapshot();
            Assert.DoesNotContain(next.RecentMethodSummaries, e => e.MethodKey == key);
            Assert.Contains(next.TopSlowMethods, e => e.MethodKey == key);
        }
        finally
        {
            tracker.SlowMethodThresholdMilliseconds = 500;
        }
    }

    [Fact]
    public void Request_routes_collapse_ids_and_fill_blanks()
    {
        var tracker = new RequestActivityTracker();
        var guid = Guid.NewGuid();

        // Case and a trailing slash are ignored: "get /orders/42/" and "GET /orders/7" share "GET
        // /orders/{id}", a GUID becomes {guid}, -5 becomes {id}, and an empty method and path give
        // "? /".
        tracker.OnRequestStop("get", "/orders/42/", 200, 1, false);
        tracker.OnRequestStop("GET", "/orders/7", 200, 1, false);
        tracker.OnRequestStop("POST", $"/files/{guid}/parts/-5", 200, 1, false);
        tracker.OnRequestStop("", "", 200, 1, false);

        var keys = tracker.CaptureSnapshot().RecentRouteSummaries.ToDictionary(e => e.RouteKey, e => e.RequestCount);
        Assert.Equal(2, keys["GET /orders/{id}"]);
        Assert.Equal(1, keys["POST /files/{guid}/parts/{id}"]);
        Assert.Equal(1, keys["? /"]);
    }

    [Fact]
    public void Request_slow_threshold_is_inclusive_and_5xx_counts_as_failed()
    {
        var tracker = new RequestActivityTracker { SlowRequestThresholdMilliseconds = 100 };

        // 99 ms is under the threshold and 100 ms meets it, so one request is slow; 404 is not
        // failed, while 503 and the call passing true are, which makes two.
        tracker.OnRequestStop("GET", "/a", 200, 99, false);
        tracker.OnRequestStop("GET", "/a", 200, 100, false);
        tracker.OnRequestStop("GET", "/a", 404, 1, false);
        tracker.OnRequestStop("GET", "/a", 503, 1, false);
        tracker.OnRequestStop("GET", "/a", 200, 1, true);

        var snapshot = tracker.CaptureSnapshot();
        Assert.Equal(1, snapshot.SlowRequests);
        Assert.Equal(2, snapshot.FailedRequests);
        Assert.Equal(100, snapshot.LastSlowRequestElapsedMilliseconds);
    }

    [Fact]
    public async Task Host_snapshot_gives_rates_from_the_second_capture()
    {
        var tracker = new HostResourceTracker();

        var first = tracker.CaptureSnapshot();
        await Task.Delay(200);
        var second = tracker.CaptureSnapshot();

        // The first capture has no earlier sample, so its rates are null.
        Assert.Null(first.CpuUsagePercent);
        Assert.Null(first.NetworkReceiveBytesPerSecond);
        Assert.InRange(second.CpuUsagePercent!.Value, 0, 100);
        Assert.NotNull(second.NetworkReceiveBytesPerSecond);
        Assert.True(second.TotalMemoryBytes > 0 && second.MemoryUsagePercent is > 0 and <= 100);
    }
}
