using System.Text.RegularExpressions;
using Cysano.NCube.Diagnostics;
using Cysano.NCube.Jobs;
using DH.Entity;
using Microsoft.Extensions.DependencyInjection;
using NewLife.Configuration;
using NewLife.Cube.Jobs;
using XCode.Configuration;
using Xunit;

namespace Cysano.NCube.Tests;

[Collection("Host")]
public class JobTests(HostFixture host)
{
    /// <summary>Creates the job as the host does and runs it, returning its result and what it logged.</summary>
    private async Task<(String Result, String Log)> Run<TJob>(String argument = "") where TJob : CubeJobBase
    {
        // Disposing restores XTrace.Log even when Execute throws.
        using var log = new CaptureLog();
        var job = ActivatorUtilities.CreateInstance<TJob>(host.Services);
        var result = await job.Execute(argument);
        return (result, log.Text);
    }

    [Fact]
    public async Task FreeMemory_frees_only_past_a_threshold_that_is_set()
    {
        // Each threshold is set to an extreme so the outcome does not depend on how much memory
        // the machine is using.
        var (_, log) = await Run<FreeMemoryService>("{\"Percentage\": 101}");
        Assert.Contains("小于101，开始释放内存", log);

        (_, log) = await Run<FreeMemoryService>("{\"Percentage\": 0.0001}");
        Assert.Contains("不释放内存", log);

        (_, log) = await Run<FreeMemoryService>("{\"GCMemory\": 1}");
        Assert.Contains("MB大于1MB，开始释放内存", log);

        (_, log) = await Run<FreeMemoryService>("{\"GCMemory\": 10000000}");
        Assert.Contains("MB小于10000000MB，不释放内存", log);

        (_, log) = await Run<FreeMemoryService>("{\"Percentage\": 0, \"GCMemory\": 0}");
        // With both thresholds at zero, the check is skipped and nothing about freeing is logged.
        Assert.DoesNotContain("释放内存", log);
    }

    [Fact]
    public async Task MemoryDiagnostic_reports_the_http_counts()
    {
        // Makes sure at least one request has passed through the tracker. The job's total can
        // match this snapshot only because tests never run in parallel.
        await host.CreateClient().GetAsync("/Cysano/Info");
        var total = host.Services.GetRequiredService<RequestActivityTracker>().CaptureSnapshot().TotalRequests;

        var (result, log) = await Run<MemoryDiagnosticJobService>();

        Assert.Equal("OK", result);
        Assert.Matches(@"累计请求数:\s+" + total + @"\s", log);
    }

    [Fact]
    public async Task MemoryDiagnostic_reports_every_gc_pause_since_the_last_run()
    {
        // The first run sets the per-cycle baseline, so the next report covers the pauses forced
        // below.
        await Run<MemoryDiagnosticJobService>();
        var before = GC.GetTotalPauseDuration();
        while ((GC.GetTotalPauseDuration() - before).TotalMilliseconds < 50) GC.Collect();
        var paused = (GC.GetTotalPauseDuration() - before).TotalMilliseconds;

        var (_, log) = await Run<MemoryDiagnosticJobService>();

        var reported = Int32.Parse(Regex.Match(log, @"本周期GC暂停:\s+(\d+) ms").Groups[1].Value);
        // The report is in whole milliseconds and may include other pauses. For example, 50.7 ms
        // paused has to be reported as 50 or more.
        Assert.True(reported >= Math.Floor(paused), $"{reported} ms reported, {paused} ms paused");
    }

    [Fact]
    public void MemoryDiagnostic_enable_switch_saves_request_tracking()
    {
        var job = ActivatorUtilities.CreateInstance<MemoryDiagnosticJobService>(host.Services);
        try
        {
            job.OnEnabledChanged(new CronJob(), true);
            Assert.True(Config<DHSetting>.Current.EnableRequestActivityTracking);
            Assert.True(new DbConfigProvider { Category = "DH" }.Load<DHSetting>()!.EnableRequestActivityTracking);

            job.OnEnabledChanged(new CronJob(), false);
            Assert.False(new DbConfigProvider { Category = "DH" }.Load<DHSetting>()!.EnableRequestActivityTracking);
        }
        finally
        {
            // Tracking is always switched off again because the setting is process-wide and
            // persisted.
            job.OnEnabledChanged(new CronJob(), false);
        }
    }

    [Fact]
    public async Task CheckHealthy_requests_the_site_health()
    {
        var saved = Config<DHSetting>.Current.CurDomainUrl;
        try
        {
            // The setting is shared, so it is restored in finally.
            Config<DHSetting>.Current.CurDomainUrl = host.Address + "/";

            var (result, log) = await Run<CheckHealthyService>();

            // Confirms the job checked this loopback host.
            Assert.StartsWith("http://127.0.0.1:", host.Address);
            Assert.Equal("OK", result);
            Assert.Contains("网站当前正常", log);
        }
        finally
        {
            Config<DHSetting>.Current.CurDomainUrl = saved;
        }
    }

    [Fact]
    public async Task LocalCert_runs_dev_certs_and_logs_its_output()
    {
        var (result, log) = await Run<LocalCertJobService>();

        Assert.Equal("OK", result);
        Assert.Contains("执行本地开发者证书部署输出内容", log);
    }
}
