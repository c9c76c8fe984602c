/*
 * Builds a runtime diagnosis of the current process and its host on each run, writes it as a boxed
 * text report through XTrace, and adds a warning block when thresholds are crossed. Each run of
 * OnExecute takes snapshots from the three injected trackers and reads process, GC, thread-pool,
 * reflection and static-field figures. It compares them with the readings the previous successful
 * run stored in static fields. Those statics are shared by every instance and are rewritten only
 * at the end of a successful run, so a failed run leaves the old baseline in place.
 * Consecutive-run counters turn single spikes into trends, and a startup window holds back leak
 * verdicts, while OnEnabledChanged copies the job's enable switch into the request-tracking
 * setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using DH.Entity;
using NewLife;
using NewLife.Configuration;
using NewLife.Cube.Jobs;
using NewLife.Log;
using Cysano.NCube.Diagnostics;
using Cysano.NCube.Jobs;

#nullable enable

namespace Cysano.NCube.Jobs
{
    /// <summary>
    /// 运行时综合诊断作业：覆盖主机、进程、GC、线程池、类型系统，以及 HTTP/方法热点
    /// </summary>
    [DisplayName("运行时综合诊断")]
    [Description("通用运行时诊断工具，包含主机、进程、请求和手动方法埋点分析")]
    [CronJob("MemoryDiagnostic", "0 * * * * ? *", Enable = false)]
    public class MemoryDiagnosticJobService(
        ITracer tracer,
        HostResourceTracker hostResourceTracker,
        MethodActivityTracker methodActivityTracker,
        RequestActivityTracker requestActivityTracker) : CubeJobBase<MemoryDiagnosticJobArgument>, ICubeJobEnableHandler
    {
        // === 历史数据记录（用于对比增长趋势）===
        private static long _lastWorkingSet = 0;
        /// <summary>
        /// Every _last* reading starts at 0, so on the first run each delta equals the full current
        /// value; for example, a 300 MB working set shows Δ 300. The growth counters skip that run
        /// through _hasBaselineSnapshot.
        /// </summary>
        private static long _lastPrivateMemory = 0;
        private static long _lastManagedMemory = 0;
        private static int _lastGen0 = 0, _lastGen1 = 0, _lastGen2 = 0;
        private static int _lastAssemblyCount = 0;
        private static int _lastThreadCount = 0;
        private static long _lastHandleCount = 0;
        /// <summary>
        /// Set when the type's static fields are initialized, not when the process starts, so
        /// runningTime and the startup window are counted from that moment.
        /// </summary>
        private static DateTime _startTime = DateTime.Now;
        /// <summary>
        /// The sample and success times also start at initialization, so the first run measures its
        /// interval and its time since success from then.
        /// </summary>
        private static DateTime _lastSampleAt = DateTime.Now;
        private static DateTime _lastSucceededAt = DateTime.Now;
        /// <summary>
        /// Zero means no earlier CPU reading. OnExecute then reports 0% instead of dividing the
        /// process's whole lifetime CPU time by one interval.
        /// </summary>
        private static TimeSpan _lastProcessCpuTime = TimeSpan.Zero;
        private static TimeSpan _lastGcPauseTime = TimeSpan.Zero;
        private static long _lastThreadPoolPendingWorkItemCount = 0;
        private static long _lastThreadPoolCompletedWorkItemCount = 0;
        private static long _lastLockContentionCount = 0;
        private static TimeSpan _lastExecutionDuration = TimeSpan.Zero;
        /// <summary>
        /// Each counter holds how many runs in a row met its condition, and it goes back to 0 on
        /// the first run that does not.
        /// </summary>
        private static int _consecutiveHighCpuCount = 0;
        private static int _consecutiveThreadPoolStarvationCount = 0;
        private static int _consecutiveHangRiskCount = 0;
        private static int _consecutiveManagedGrowthCount = 0;
        private static int _consecutiveWorkingSetGrowthCount = 0;
        private static int _consecutivePrivateMemoryGrowthCount = 0;
        private static int _consecutiveThreadGrowthCount = 0;
        private static int _consecutiveHandleGrowthCount = 0;
        private static int _consecutiveAssemblyGrowthCount = 0;
        private static int _consecutiveHostCpuHighCount = 0;
        private static int _consecutiveHostMemoryHighCount = 0;
        private static int _consecutiveHostDiskHighCount = 0;
        private static long _lastHttpTotalRequests = 0;
        private static long _lastHttpFailedRequests = 0;
        private static long _lastHttpSlowRequests = 0;
        /// <summary>
        /// Stays false until the first successful run stores its readings. Until then, the
        /// delta-based growth counters stay at 0 and startup protection is on.
        /// </summary>
        private static bool _hasBaselineSnapshot = false;
        /// <summary>
        /// While runningTime is below this span, growth of memory, threads, handles, assemblies and
        /// static collections is still counted but is not reported as a leak.
        /// </summary>
        private static readonly TimeSpan StartupObservationWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Keys have the form "TypeFullName.FieldName" and cover the previous successful run's ten
        /// largest static collections. The whole dictionary is replaced at the end of each
        /// successful run.
        /// </summary>
        private static Dictionary<string, int> _lastStaticFieldCounts = [];
        private static Dictionary<string, int> _methodSamples = [];
        private static Dictionary<string, long> _methodCpuTime = [];
        /// <summary>
        /// Process memory growth must exceed its limit on three runs in a row before a warning.
        /// Thread, handle, assembly and host-resource checks need only two.
        /// </summary>
        private const int GrowthWarningConsecutiveThreshold = 3;
        private const int ResourceWarningConsecutiveThreshold = 2;

        private readonly HostResourceTracker _hostResourceTracker = hostResourceTracker;
        private readonly MethodActivityTracker _methodActivityTracker = methodActivityTracker;
        private readonly RequestActivityTracker _requestActivityTracker = requestActivityTracker;
        /// <summary>
        /// OnExecute calls the tracer through ?., so a null tracer only means the run has no span.
        /// </summary>
        private readonly ITracer _tracer = tracer;

        /// <summary>
        /// 热启停钩子：切换 CronJob.Enable 时同步更新系统配置中的 EnableRequestActivityTracking。
        /// </summary>
        public void OnEnabledChanged(CronJob job, bool enabled)
        {
            // Returning early when the setting already matches avoids saving the configuration for
            // a toggle that changes nothing.
            if (Config<DHSetting>.Current.EnableRequestActivityTracking == enabled)
            {
                return;
            }

            // The value is set on the shared current configuration before Save is called.
            // In-process readers of Config<DHSetting>.Current therefore see the new value even if
            // saving throws.
            Config<DHSetting>.Current.EnableRequestActivityTracking = enabled;
            Config<DHSetting>.Current.Save();
        }

        /// <summary>
        /// Reads every figure first, then builds and logs the report, then evaluates the warnings,
        /// and stores the baseline for the next run last. Any exception is logged and returned as
        /// an "Error: ..." string, which leaves all stored baselines as they were.
        /// </summary>
        protected override async Task<string?> OnExecute(MemoryDiagnosticJobArgument? argument)
        {
            // Disposed when the method returns, so the span covers the whole run, including the
            // thread-pool probe and the reflection scans.
            using var span = _tracer?.NewSpan("MemoryDiagnostic", argument);
            // Its elapsed time at the end of a successful run is stored and shown as the previous
            // run's duration in the next report.
            var executionStopwatch = Stopwatch.StartNew();

            try
            {
                // A new Process object on each run, disposed at the end, so the counters it caches
                // are read fresh for this run.
                using var process = Process.GetCurrentProcess();
                var now = DateTime.Now;
                var runningTime = now - _startTime;
                // Each tracker snapshot is taken once near the start, so the host, method and
                // request sections all describe about the same moment.
                var hostSnapshot = _hostResourceTracker.CaptureSnapshot();
                var methodSnapshot = _methodActivityTracker.CaptureSnapshot();
                var requestSnapshot = _requestActivityTracker.CaptureSnapshot();
                var sampleInterval = now - _lastSampleAt;
                var sinceLastSuccess = now - _lastSucceededAt;
                var secondsSinceLastSuccess = sinceLastSuccess.TotalSeconds;
                // Example: 3 minutes after initialization, runningTime is under 5 minutes, so
                // protection stays on even with a baseline. At 6 minutes it turns off, provided a
                // successful run has stored a baseline.
                var isStartupObservationWindow = runningTime < StartupObservationWindow;
                var startupProtectionEnabled = !_hasBaselineSnapshot || isStartupObservationWindow;

                // The request counters are cumulative, so subtracting the stored totals gives this
                // cycle's increase. On the first run that increase is the whole total.
                var httpTotalIncrease = requestSnapshot.TotalRequests - _lastHttpTotalRequests;
                var httpFailedIncrease = requestSnapshot.FailedRequests - _lastHttpFailedRequests;
                var httpSlowIncrease = requestSnapshot.SlowRequests - _lastHttpSlowRequests;

                // ===== 进程内存（MB）=====
                var workingSet = process.WorkingSet64 / 1024 / 1024;
                // Integer division truncates to whole megabytes; for example, 1,572,864 bytes
                // becomes 1 MB. Changes under 1 MB can therefore show as 0.
                var privateMemory = process.PrivateMemorySize64 / 1024 / 1024;
                var virtualMemory = process.VirtualMemorySize64 / 1024 / 1024;
                var pagedMemory = process.PagedMemorySize64 / 1024 / 1024;
                var totalProcessorTime = process.TotalProcessorTime;
                var userProcessorTime = process.UserProcessorTime;
                var privilegedProcessorTime = process.PrivilegedProcessorTime;

                // Deltas are taken against the last successful run and can be negative when memory
                // has been released.
                var wsIncrease = workingSet - _lastWorkingSet;
                var pmIncrease = privateMemory - _lastPrivateMemory;
                double cpuUsage = 0;
                // Skipped on the first run, when no CPU time is stored, and when no time has
                // passed, which also avoids dividing by zero.
                if (_lastProcessCpuTime > TimeSpan.Zero && sampleInterval > TimeSpan.Zero)
                {
                    var processCpuDelta = totalProcessorTime - _lastProcessCpuTime;
                    // Spreads CPU time over all cores. For example, 24 s of CPU in a 60 s interval
                    // on 4 cores gives 24000 / (60000 × 4) × 100 = 10%.
                    cpuUsage = processCpuDelta.TotalMilliseconds / (sampleInterval.TotalMilliseconds * Environment.ProcessorCount) * 100d;
                    // Clamped so a negative difference in CPU time never shows as negative usage.
                    cpuUsage = Math.Max(0d, cpuUsage);
                }

                // ===== GC 托管堆 =====
                var gcGen0 = GC.CollectionCount(0);
                var gcGen1 = GC.CollectionCount(1);
                var gcGen2 = GC.CollectionCount(2);
                // Passing false reads the figure without forcing a collection, so the probe does
                // not change the heap it is measuring.
                var totalMemory = GC.GetTotalMemory(false) / 1024 / 1024;

                var managedIncrease = totalMemory - _lastManagedMemory;
                // Collection counts are cumulative since the process started, so each difference
                // is the number of collections of that generation in this cycle.
                var gen0Increase = gcGen0 - _lastGen0;
                var gen1Increase = gcGen1 - _lastGen1;
                var gen2Increase = gcGen2 - _lastGen2;

                // GetGCMemoryInfo describes the most recent collection. Heap size, fragmentation,
                // pending finalizations and pinned objects are therefore as of that collection,
                // not as of this moment.
                var gcInfo = GC.GetGCMemoryInfo();
                var heapSize = gcInfo.HeapSizeBytes / 1024 / 1024;
                var fragmented = gcInfo.FragmentedBytes / 1024 / 1024;
                var totalAllocated = GC.GetTotalAllocatedBytes(false) / 1024 / 1024;
                // The report shows the memory load against the high-load threshold, and both come
                // from the same GC info.
                var highMemLoadThreshold = gcInfo.HighMemoryLoadThresholdBytes / 1024 / 1024;
                var memoryLoad = gcInfo.MemoryLoadBytes / 1024 / 1024;
                // GC memory info holds only the last collection's pauses; the process-wide total is
                // cumulative, so its growth since the stored value is this cycle's pause.
                var totalPauseDuration = GC.GetTotalPauseDuration();

                // Only the part of the total pause duration that exceeds the stored value counts
                // as this cycle's pause, and it never goes below 0 ms.
                var pauseIncreaseMs = Math.Max(0d, (totalPauseDuration - _lastGcPauseTime).TotalMilliseconds);
                var finalizationPendingCount = gcInfo.FinalizationPendingCount;
                var pinnedObjectsCount = gcInfo.PinnedObjectsCount;
                var gcMode = GCSettings.IsServerGC ? "Server" : "Workstation";
                var gcLatencyMode = GCSettings.LatencyMode.ToString();

                // ===== 堆外/句柄相关线索 =====
                var threadCount = process.Threads.Count;
                var handleCount = process.HandleCount;
                var threadIncrease = threadCount - _lastThreadCount;
                var handleIncrease = handleCount - _lastHandleCount;

                // The contention count is cumulative for the process, so only its per-cycle
                // increase is tested against the 1000 limit.
                var lockContentionCount = Monitor.LockContentionCount;
                var lockContentionIncrease = lockContentionCount - _lastLockContentionCount;

                // ===== 线程池 =====
                ThreadPool.GetAvailableThreads(out var availWorkerThreads, out var availIoThreads);
                ThreadPool.GetMaxThreads(out var maxWorkerThreads, out var maxIoThreads);
                ThreadPool.GetMinThreads(out var minWorkerThreads, out var minIoThreads);
                // Active threads are the maximum minus the available threads. For example, a
                // maximum of 1000 with 150 available gives 850 active, which is over 80% and
                // raises the starvation warning.
                var activeWorkerThreads = maxWorkerThreads - availWorkerThreads;
                var activeIoThreads = maxIoThreads - availIoThreads;
                var pendingWorkItemCount = ThreadPool.PendingWorkItemCount;
                var completedWorkItemCount = ThreadPool.CompletedWorkItemCount;
                // The pending count is a current level, so its delta can be negative. The
                // completed count is cumulative, so its delta is work done in this cycle.
                var pendingWorkItemIncrease = pendingWorkItemCount - _lastThreadPoolPendingWorkItemCount;
                var completedWorkItemIncrease = completedWorkItemCount - _lastThreadPoolCompletedWorkItemCount;
                // The probe runs after all pool counters are read, so its own work item is not
                // counted in them.
                var threadPoolDispatchDelayMs = await MeasureThreadPoolDispatchDelayAsync().ConfigureAwait(false);

                // ===== 类型系统 =====
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                var assemblyCount = assemblies.Length;
                var assemblyCountIncrease = assemblyCount - _lastAssemblyCount;
                var typeCount = 0;
                var methodCount = 0;

                // An assembly whose GetTypes throws is skipped as a whole, and a type whose
                // methods cannot be read is skipped alone. The totals then come out smaller
                // instead of failing the run.
                foreach (var asm in assemblies)
                {
                    try
                    {
                        var types = asm.GetTypes();
                        typeCount += types.Length;
                        foreach (var type in types)
                        {
                            try
                            {
                                // Counts the methods reflection returns for these flags on each
                                // type. Inherited public methods are returned for every derived
                                // type, so the same method can be counted several times.
                                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance);
                                methodCount += methods.Length;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // ===== 静态集合泄漏扫描 =====
                var suspectLeaks = ScanStaticCollections();
                var staticFieldCounts = new Dictionary<string, int>();
                foreach (var (type, field, size) in suspectLeaks.OrderByDescending(x => x.size).Take(10))
                {
                    staticFieldCounts[type + "." + field] = size;
                }

                var timers = CountTimers();

                // ===== CPU 热点方法统计 =====
                var cpuHotPoints = new List<(string MethodName, int Samples, double CpuMs)>();
                // 其他统计
                var timeStats = new List<(string MethodName, double CpuMs)>();

                // ===== 格式化输出 =====
                var report = $@"
╔══════════════════════════════════════════════════════════════════════════════╗
║ 运行诊断报告 - {now:yyyy-MM-dd HH:mm:ss} | 运行时长: {runningTime.TotalHours:F1}h
╠══════════════════════════════════════════════════════════════════════════════╣
║ 【活性总览】
║   采样间隔:                {sampleInterval.TotalSeconds,8:F1} s
║   距上次成功:              {secondsSinceLastSuccess,8:F1} s
║   上次诊断耗时:            {_lastExecutionDuration.TotalMilliseconds,8:F0} ms
║   线程池调度延迟:          {threadPoolDispatchDelayMs,8} ms
║   冷启动保护:              {(startupProtectionEnabled ? "启用" : "关闭"),8} {(startupProtectionEnabled ? $"(运行{runningTime.TotalMinutes:F1}min)" : string.Empty)}
║   ⚠ 采样间隔>90s 或调度延迟>1000ms → 调度/线程池可能卡住
║
║ 【主机资源】
║   主机/系统:               {hostSnapshot.MachineName,-12} {TrimDisplay(hostSnapshot.OperatingSystem, 46)}
║   主机CPU:                 {FormatPercent(hostSnapshot.CpuUsagePercent),8}
║   主机内存:                {FormatBytesMb(hostSnapshot.TotalMemoryBytes - hostSnapshot.AvailableMemoryBytes),8} / {FormatBytesMb(hostSnapshot.TotalMemoryBytes),8} MB ({FormatPercent(hostSnapshot.MemoryUsagePercent)})
║   主机磁盘({hostSnapshot.DiskRoot}):          {FormatBytesGb(hostSnapshot.DiskTotalBytes - hostSnapshot.DiskFreeBytes),8} / {FormatBytesGb(hostSnapshot.DiskTotalBytes),8} GB ({FormatPercent(hostSnapshot.DiskUsagePercent)})
║   网络收/发:               {FormatBytesPerSecond(hostSnapshot.NetworkReceiveBytesPerSecond),8} / {FormatBytesPerSecond(hostSnapshot.NetworkSendBytesPerSecond),8}
║   Linux负载:               {FormatLoadAverage(hostSnapshot.LoadAverage1m, hostSnapshot.LoadAverage5m, hostSnapshot.LoadAverage15m)}
║
║ 【HTTP请求活性】
║   当前/峰值并发:           {requestSnapshot.ActiveRequests,8} / {requestSnapshot.PeakActiveRequests,8}
║   累计请求数:              {requestSnapshot.TotalRequests,8} (Δ {httpTotalIncrease,6})
║   累计失败数:              {requestSnapshot.FailedRequests,8} (Δ {httpFailedIncrease,6})
║   累计慢请求:              {requestSnapshot.SlowRequests,8} (Δ {httpSlowIncrease,6})
║   最近成功请求:            {FormatTimestamp(requestSnapshot.LastSuccessAt, now),-26}
║   最近失败请求:            {FormatTimestamp(requestSnapshot.LastFailureAt, now),-26}
║   最近慢请求:              {FormatRequest(requestSnapshot.LastSlowRequestMethod, requestSnapshot.LastSlowRequestPath, requestSnapshot.LastSlowRequestStatusCode, requestSnapshot.LastSlowRequestElapsedMilliseconds)}
║   历史最慢请求:            {FormatRequest(requestSnapshot.MaxRequestMethod, requestSnapshot.MaxRequestPath, 0, requestSnapshot.MaxRequestElapsedMilliseconds)}
║   历史慢接口TopN:          {(requestSnapshot.TopSlowRoutes.Count == 0 ? "N/A" : string.Empty)}{string.Concat(requestSnapshot.TopSlowRoutes.Select(route => $"\n║     {FormatRouteSummary(route)}"))}
║   最近一分钟路由摘要:      {(requestSnapshot.RecentRouteSummaries.Count == 0 ? "N/A" : string.Empty)}{string.Concat(requestSnapshot.RecentRouteSummaries.Select(route => $"\n║     {FormatRouteSummary(route)}"))}
║
║ 【进程内存】
║   工作集 (Working Set):    {workingSet,8} MB  (Δ {wsIncrease,6} MB/min)
║   私有内存 (Private):       {privateMemory,8} MB  (Δ {pmIncrease,6} MB/min)
║   虚拟内存 (Virtual):       {virtualMemory,8} MB
║   分页内存 (Paged):         {pagedMemory,8} MB
║   进程CPU:                 {cpuUsage,8:F1} %
║   用户态/内核态CPU:        {userProcessorTime.TotalMinutes,4:F1} / {privilegedProcessorTime.TotalMinutes,4:F1} min
║   ⚠ 如果 Δ 持续为正 → 内存泄漏
║
║ 【GC 托管堆】(模式: {gcMode}, 延迟: {gcLatencyMode})
║   托管堆大小:              {totalMemory,8} MB  (Δ {managedIncrease,6} MB/min) ⭐ 核心指标
║   GC 堆大小:               {heapSize,8} MB
║   内存负载:                {memoryLoad,8} MB / {highMemLoadThreshold} MB
║   碎片:                    {fragmented,8} MB
║   本周期GC暂停:            {pauseIncreaseMs,8:F0} ms
║   待终结对象/固定对象:     {finalizationPendingCount,8} / {pinnedObjectsCount,8}
║   累计分配:                {totalAllocated,8} MB
║   GC 次数 - Gen0: {gcGen0,6} (+{gen0Increase,3}) | Gen1: {gcGen1,6} (+{gen1Increase,3}) | Gen2: {gcGen2,6} (+{gen2Increase,3})
║   ⚠ Gen2 频繁(+>3/min) 且托管堆增长 → 长生命周期对象泄漏
║
║ 【线程池/阻塞/句柄】
║   进程线程数:              {threadCount,8} 个  (Δ {threadIncrease,6})
║   系统句柄数:              {handleCount,8} 个  (Δ {handleIncrease,6})
║   线程池 - 工作线程:       {activeWorkerThreads,4}/{maxWorkerThreads} (min:{minWorkerThreads})
║   线程池 - IO线程:         {activeIoThreads,4}/{maxIoThreads} (min:{minIoThreads})
║   待处理/已完成工作项:     {pendingWorkItemCount,8} (Δ {pendingWorkItemIncrease,6}) / {completedWorkItemCount,12} (Δ {completedWorkItemIncrease,8})
║   锁竞争次数:              {lockContentionCount,8} (Δ {lockContentionIncrease,6})
║   ⚠ 线程/句柄持续增长 → 资源未释放
║
║ 【类型系统】
║   已加载程序集:            {assemblyCount,8} 个  (Δ {assemblyCountIncrease,3})
║   已加载类型:              {typeCount,8} 个
║   已JIT方法:               {methodCount,8} 个
║   活跃定时器:              {timers,8} 个
║   ⚠ 程序集持续增长 → 可能有动态代码生成或插件加载
║
║ 【静态集合监控】(Top 10 by Size)" +
                string.Join("",
                    staticFieldCounts.OrderByDescending(x => x.Value).Take(10).Select(kvp =>
                    {
                        // A key missing from the previous run's top 10 shows no delta. For
                        // example, 250 entries now against 120 before shows Δ 130.
                        var delta = _lastStaticFieldCounts.ContainsKey(kvp.Key) ? kvp.Value - _lastStaticFieldCounts[kvp.Key] : 0;
                        var deltaStr = delta != 0 ? $"(Δ {delta,6})" : "";
                        return $"\n║   {kvp.Key,-50} {kvp.Value,8} {deltaStr}";
                    })) +
                @"
║   ⚠ 如果某个静态集合持续增长 → 这就是泄漏点！
║
║ 【手动方法埋点】
║   历史慢方法TopN:          " + (methodSnapshot.TopSlowMethods.Count == 0 ? "N/A" : string.Empty)
                + string.Concat(methodSnapshot.TopSlowMethods.Select(method => $"\n║     {FormatMethodSummary(method)}"))
                + @"
║   最近一分钟方法摘要:      " + (methodSnapshot.RecentMethodSummaries.Count == 0 ? "N/A" : string.Empty)
                + string.Concat(methodSnapshot.RecentMethodSummaries.Select(method => $"\n║     {FormatMethodSummary(method)}"))
                + @"
║
║ 【调用栈采样 - CPU 热点方法】(采样间隔 100ms, Top 15)
║   ⚠ 技术限制：.NET Core 不支持跨线程调用栈采集
║   ⚠ 当前数据：仅包含采样线程自身调用栈（功能受限）
║
║   💡 推荐方案（获取完整 CPU 分析）：
║      dotnet-trace collect --process-id " + process.Id + @" --providers Microsoft-DotNETCore-SampleProfiler
║      文档：https://learn.microsoft.com/zh-cn/dotnet/core/diagnostics/
║
║   说明：出现次数越多 = CPU 占用越高" +
                string.Join("", cpuHotPoints.Select(x => $"\n║   [{x.CpuMs,5:F1}%] {x.MethodName,-60} ({x.Samples,6} 次)")) +
                @"
║
║ 【CPU 时间统计】(Top 10 耗时方法)
║   说明：仅统计有明确执行时间的方法" +
                string.Join("", timeStats.Select(x => $"\n║   [{x.CpuMs,8:F2} ms] {x.MethodName}")) + @"
║   ⚠ 如果某方法持续出现在热点列表 → 考虑优化该方法
║
╚══════════════════════════════════════════════════════════════════════════════╝";

        // 输出到日志
        XTrace.WriteLine(report);

                // ===== 内存异常检测 =====
                var warnings = new List<string>();

                // Host checks use absolute percentages rather than deltas, so they start counting
                // on the first run without the baseline guard or startup protection.
                _consecutiveHostCpuHighCount = UpdateConsecutiveCount(hostSnapshot.CpuUsagePercent >= 85d, _consecutiveHostCpuHighCount);
                _consecutiveHostMemoryHighCount = UpdateConsecutiveCount(hostSnapshot.MemoryUsagePercent >= 90d, _consecutiveHostMemoryHighCount);
                _consecutiveHostDiskHighCount = UpdateConsecutiveCount(hostSnapshot.DiskUsagePercent >= 90d, _consecutiveHostDiskHighCount);
                // Growth counters keep climbing during startup protection. For example, managed
                // growth of 12, 15 and 11 MB brings the count to 3, and if protection has ended by
                // the third run the warning fires at once.
                _consecutiveManagedGrowthCount = UpdateConsecutiveCount(_hasBaselineSnapshot && managedIncrease > 10, _consecutiveManagedGrowthCount);
                _consecutiveWorkingSetGrowthCount = UpdateConsecutiveCount(_hasBaselineSnapshot && wsIncrease > 20, _consecutiveWorkingSetGrowthCount);
                _consecutivePrivateMemoryGrowthCount = UpdateConsecutiveCount(_hasBaselineSnapshot && pmIncrease > 15, _consecutivePrivateMemoryGrowthCount);
                _consecutiveThreadGrowthCount = UpdateConsecutiveCount(_hasBaselineSnapshot && threadIncrease > 5, _consecutiveThreadGrowthCount);
                _consecutiveHandleGrowthCount = UpdateConsecutiveCount(_hasBaselineSnapshot && handleIncrease > 100, _consecutiveHandleGrowthCount);
                _consecutiveAssemblyGrowthCount = UpdateConsecutiveCount(_hasBaselineSnapshot && assemblyCountIncrease > 0, _consecutiveAssemblyGrowthCount);

                if (!startupProtectionEnabled && _consecutiveManagedGrowthCount >= GrowthWarningConsecutiveThreshold)
                    warnings.Add($"🔴 托管堆连续增长 {_consecutiveManagedGrowthCount} 个周期，当前 {managedIncrease} MB/min → .NET 对象泄漏！");
                if (!startupProtectionEnabled && _consecutiveWorkingSetGrowthCount >= GrowthWarningConsecutiveThreshold)
                    warnings.Add($"🔴 工作集连续增长 {_consecutiveWorkingSetGrowthCount} 个周期，当前 {wsIncrease} MB/min → 进程整体内存泄漏！");
                if (!startupProtectionEnabled && _consecutivePrivateMemoryGrowthCount >= GrowthWarningConsecutiveThreshold)
                    warnings.Add($"🔴 私有内存连续增长 {_consecutivePrivateMemoryGrowthCount} 个周期，当前 {pmIncrease} MB/min → 可能是非托管资源泄漏");
                // The per-run CPU warning fires on any cycle above 85%. The stronger warning
                // further down needs this streak to reach three.
                if (cpuUsage > 85)
                {
                    _consecutiveHighCpuCount++;
                    warnings.Add($"🟠 CPU 持续偏高 {cpuUsage:F1}% → 可能存在死循环/热点计算/同步阻塞");
                }
                else
                {
                    _consecutiveHighCpuCount = 0;
                }
                // Gen2 frequency is judged on this cycle alone, with no streak, baseline or
                // startup guard.
                if (gen2Increase > 3)
                    warnings.Add($"🟡 Gen2 GC 频繁 ({gen2Increase} 次/min) → 长生命周期对象累积");
                if (!startupProtectionEnabled && _consecutiveThreadGrowthCount >= ResourceWarningConsecutiveThreshold)
                    warnings.Add($"🟡 线程数连续增长 {_consecutiveThreadGrowthCount} 个周期，当前 {threadIncrease} 个/min → 线程泄漏");
                if (!startupProtectionEnabled && _consecutiveHandleGrowthCount >= ResourceWarningConsecutiveThreshold)
                    warnings.Add($"🟡 句柄连续增长 {_consecutiveHandleGrowthCount} 个周期，当前 {handleIncrease} 个/min → 资源未释放(文件/网络/GDI等)");
                if (!startupProtectionEnabled && _consecutiveAssemblyGrowthCount >= ResourceWarningConsecutiveThreshold)
                    warnings.Add($"🟡 程序集连续增长 {_consecutiveAssemblyGrowthCount} 个周期，当前增加 {assemblyCountIncrease} 个 → 动态加载或插件");
                if (_consecutiveHostCpuHighCount >= ResourceWarningConsecutiveThreshold)
                    warnings.Add($"🔴 主机CPU连续偏高 {_consecutiveHostCpuHighCount} 个周期，当前 {FormatPercent(hostSnapshot.CpuUsagePercent)} → 需排查整机抢占或其它进程");
                if (_consecutiveHostMemoryHighCount >= ResourceWarningConsecutiveThreshold)
                    warnings.Add($"🔴 主机内存连续偏高 {_consecutiveHostMemoryHighCount} 个周期，当前 {FormatPercent(hostSnapshot.MemoryUsagePercent)} → 需排查整机内存压力");
                if (_consecutiveHostDiskHighCount >= ResourceWarningConsecutiveThreshold)
                    warnings.Add($"🟠 主机磁盘占用连续偏高 {_consecutiveHostDiskHighCount} 个周期，当前 {FormatPercent(hostSnapshot.DiskUsagePercent)} → 需清理磁盘或检查日志/上传目录");
                if (hostSnapshot.LoadAverage1m.HasValue && hostSnapshot.LoadAverage1m.Value > Environment.ProcessorCount * 1.5)
                    warnings.Add($"🟠 Linux 1分钟负载 {hostSnapshot.LoadAverage1m:F2} 偏高，CPU核数 {Environment.ProcessorCount} → 需检查整机调度压力");
                // A single run over 80% of the pool maximum is enough for this warning.
                if (activeWorkerThreads > maxWorkerThreads * 0.8)
                    warnings.Add($"⚠ 线程池饥饿 ({activeWorkerThreads}/{maxWorkerThreads})");
                // A queue of more than 100 pending items or a probe delay over one second each
                // count as a starved cycle. Two in a row escalate the warning.
                if (pendingWorkItemCount > 100 || threadPoolDispatchDelayMs > 1000)
                {
                    _consecutiveThreadPoolStarvationCount++;
                    warnings.Add($"🔴 线程池排队/调度异常：待处理 {pendingWorkItemCount}，调度延迟 {threadPoolDispatchDelayMs} ms");
                }
                else
                {
                    _consecutiveThreadPoolStarvationCount = 0;
                }
                if (lockContentionIncrease > 1000)
                    warnings.Add($"🟠 锁竞争激增 {lockContentionIncrease} 次/min → 可能存在热点锁或同步阻塞");
                // The pause figure is the growth of the cumulative pause total, so more than 2000
                // ms of GC pause within one cycle triggers this warning.
                if (pauseIncreaseMs > 2000)
                    warnings.Add($"🟠 GC 暂停累计 {pauseIncreaseMs:F0} ms/min → GC 压力较大，需结合 CPU/堆趋势判断");
                // A failed run does not move _lastSampleAt or _lastSucceededAt. With runs a minute
                // apart, one failed run between two successes makes the next interval about 120 s,
                // which counts as drift.
                if (sampleInterval > TimeSpan.FromSeconds(90) || secondsSinceLastSuccess > 90)
                {
                    _consecutiveHangRiskCount++;
                    warnings.Add($"🔴 诊断作业出现调度漂移：间隔 {sampleInterval.TotalSeconds:F1}s，距上次成功 {secondsSinceLastSuccess:F1}s");
                }
                else
                {
                    _consecutiveHangRiskCount = 0;
                }
                if (fragmented > 100)
                    warnings.Add($"⚠ GC 碎片 {fragmented} MB → 考虑手动 GC.Collect()");
                if (finalizationPendingCount > 1000)
                    warnings.Add($"🟠 待终结对象 {finalizationPendingCount} 个 → 可能存在 IDisposable/非托管资源释放不及时");
                if (requestSnapshot.ActiveRequests > 200)
                    warnings.Add($"🟠 HTTP 当前并发较高 {requestSnapshot.ActiveRequests} → 需结合线程池和慢请求判断是否堆积");
                if (httpFailedIncrease > 20)
                    warnings.Add($"🟠 最近1分钟 HTTP 失败请求增加 {httpFailedIncrease} → 需检查异常日志与下游依赖");
                if (httpSlowIncrease > 20)
                    warnings.Add($"🟠 最近1分钟慢请求增加 {httpSlowIncrease} → 需检查数据库/Redis/外部接口耗时");
                // Checked only once any request success has been recorded. It flags requests still
                // in flight when none has succeeded for more than 60 s.
                if (requestSnapshot.ActiveRequests > 0 && requestSnapshot.LastSuccessAt.HasValue)
                {
                    var sinceLastRequestSuccess = now - requestSnapshot.LastSuccessAt.Value;
                    if (sinceLastRequestSuccess.TotalSeconds > 60)
                        warnings.Add($"🔴 存在进行中请求 {requestSnapshot.ActiveRequests} 个，但最近 {Math.Round(sinceLastRequestSuccess.TotalSeconds)}s 无成功响应 → 请求链路可能卡住");
                }

                // Compares only keys found in both this run's and the previous run's top 10, and
                // only after startup protection ends. Growth of more than 100 entries in one cycle
                // warns.
                foreach (var kvp in staticFieldCounts)
                {
                    if (_lastStaticFieldCounts.ContainsKey(kvp.Key))
                    {
                        var delta = kvp.Value - _lastStaticFieldCounts[kvp.Key];
                        if (!startupProtectionEnabled && delta > 100)
                            warnings.Add($"🔴🔴🔴 静态集合泄漏！{kvp.Key} 增长 {delta} 个对象");
                    }
                }

                // This informational line means the warning block is printed on every run during
                // protection, even when no other check fires.
                if (startupProtectionEnabled)
                {
                    // Clamped at 0 because protection can last past the window until the first
                    // baseline exists.
                    warnings.Add($"ℹ 冷启动观察期内仅记录趋势，不对内存/程序集/线程增长直接判定泄漏；剩余约 {Math.Max(0, (StartupObservationWindow - runningTime).TotalMinutes):F1} 分钟");
                }

                if (_consecutiveHighCpuCount >= 3)
                    warnings.Add("🔴 CPU 已连续 3 个周期偏高 → 优先抓 CPU trace 或 dump");
                if (_consecutiveThreadPoolStarvationCount >= 2)
                    warnings.Add("🔴 线程池饥饿已连续 2 个周期 → 优先排查同步阻塞、长耗时 Task、锁等待");
                if (_consecutiveHangRiskCount >= 2)
                    warnings.Add("🔴 诊断作业连续漂移，说明服务主循环/调度器本身可能已进入卡顿状态");

                if (warnings.Any())
                {
                    XTrace.WriteLine("╔══════════════════════════════════════════════════════════════════════════════╗");
                    XTrace.WriteLine("║ 【⚠ 内存告警】");
                    foreach (var warning in warnings)
                    {
                        XTrace.WriteLine("║ " + warning);
                    }
                    XTrace.WriteLine("╚══════════════════════════════════════════════════════════════════════════════╝");
                }

                // The collection commands are printed only when one of the three escalated streaks
                // is reached, and they use this process's id.
                if (_consecutiveHighCpuCount >= 3 || _consecutiveThreadPoolStarvationCount >= 2 || _consecutiveHangRiskCount >= 2)
                {
                    XTrace.WriteLine("建议立即采集证据：dotnet-trace collect --process-id " + process.Id + " --providers Microsoft-DotNETCore-SampleProfiler");
                    XTrace.WriteLine("如服务已明显卡死，追加采集：dotnet-dump collect -p " + process.Id);
                }

                // ===== 更新历史数据 =====
                _lastWorkingSet = workingSet;
                _lastPrivateMemory = privateMemory;
                _lastManagedMemory = totalMemory;
                _lastGen0 = gcGen0;
                _lastGen1 = gcGen1;
                _lastGen2 = gcGen2;
                _lastAssemblyCount = assemblyCount;
                _lastThreadCount = threadCount;
                _lastHandleCount = handleCount;
                _lastSampleAt = now;
                _lastSucceededAt = now;
                _lastProcessCpuTime = totalProcessorTime;
                _lastGcPauseTime = totalPauseDuration;
                _lastThreadPoolPendingWorkItemCount = pendingWorkItemCount;
                _lastThreadPoolCompletedWorkItemCount = completedWorkItemCount;
                _lastLockContentionCount = lockContentionCount;
                _lastHttpTotalRequests = requestSnapshot.TotalRequests;
                _lastHttpFailedRequests = requestSnapshot.FailedRequests;
                _lastHttpSlowRequests = requestSnapshot.SlowRequests;
                _lastStaticFieldCounts = staticFieldCounts;
                // Read at this point, so the stored duration includes the probes, reflection scans
                // and logging but not the assignments that follow.
                _lastExecutionDuration = executionStopwatch.Elapsed;
                _hasBaselineSnapshot = true;

                return "OK";
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as text instead of rethrown, so the job runner
                // receives a result either way.
                XTrace.WriteException(ex);
                return "Error: " + ex.Message;
            }
        }

        #region ===== 辅助方法 =====

        /// <summary>
        /// Reads every static field of each non-dynamic assembly whose full name does not start
        /// with "System." or "Microsoft.", and records fields that hold a non-empty collection. The
        /// runtime value's ICollection count is tried first. Otherwise the declared generic type is
        /// matched against common collections, or against any generic definition whose name
        /// contains "Concurrent", and its Count property is read. Each level has its own catch, so
        /// one unreadable assembly, type or field drops only itself.
        /// </summary>
        private static List<(string type, string field, int size)> ScanStaticCollections()
        {
            var result = new List<(string, string, int)>();

            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && !a.FullName.StartsWith("System.") && !a.FullName.StartsWith("Microsoft."));

                foreach (var asm in assemblies)
                {
                    try
                    {
                        var types = asm.GetTypes();
                        foreach (var type in types)
                        {
                            try
                            {
                                var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                                foreach (var field in fields)
                                {
                                    try
                                    {
                                        // Reading a static field of an open generic type throws,
                                        // and the per-field catch skips such fields.
                                        var value = field.GetValue(null);
                                        if (value == null) continue;

                                        int size = 0;
                                        var fieldType = field.FieldType;

                                        // 检查是否为已知的集合类型
                                        if (value is System.Collections.ICollection collection)
                                        {
                                            // Counted from the runtime value, so a field declared
                                            // as object or as an interface is still counted when
                                            // it holds an ICollection.
                                            size = collection.Count;
                                        }
                                        else if (fieldType.IsGenericType)
                                        {
                                            var genDef = fieldType.GetGenericTypeDefinition();
                                            if (genDef == typeof(Dictionary<,>) ||
                                                genDef == typeof(List<>) ||
                                                genDef == typeof(HashSet<>) ||
                                                genDef == typeof(Queue<>) ||
                                                genDef == typeof(Stack<>) ||
                                                genDef.Name.Contains("Concurrent"))
                                            {
                                                var countProp = fieldType.GetProperty("Count");
                                                if (countProp != null)
                                                {
                                                    // Count is read through the property on the declared
                                                    // field type, and a null result counts as 0.
                                                    size = (int)(countProp.GetValue(value) ?? 0);
                                                }
                                            }
                                        }

                                        // Empty collections and values that are not collections
                                        // are left out, so every entry has at least one element.
                                        if (size > 0)
                                        {
                                            result.Add((type.FullName ?? type.Name, field.Name, size));
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// The result is the runtime's public active-timer count when the timer queue cannot be
        /// reached by reflection, and 0 when the timer collection is null or not an ICollection.
        /// </summary>
        private static int CountTimers()
        {
            try
            {
                // 尝试通过反射获取活跃的 Timer 数量
                var timerQueueType = Type.GetType("System.Threading.TimerQueue");
                if (timerQueueType != null)
                {
                    var queueField = timerQueueType.GetField("s_queue", BindingFlags.Static | BindingFlags.NonPublic);
                    if (queueField != null)
                    {
                        var queue = queueField.GetValue(null);
                        if (queue != null)
                        {
                            // Each lookup that returns null falls through to the public count at
                            // the end. Only a timer collection that is missing or not an
                            // ICollection returns 0.
                            var timersField = queue.GetType().GetField("m_timers", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (timersField != null)
                            {
                                var timers = timersField.GetValue(queue) as System.Collections.ICollection;
                                return timers?.Count ?? 0;
                            }
                        }
                    }
                }
            }
            catch { }

            // Current runtimes have no such private fields; the public count serves there.
            return (int)Timer.ActiveCount;
        }

        /// <summary>
        /// Times how long an empty work item takes to be queued, run and resumed from. On a
        /// saturated pool the item waits in the queue and the figure rises. The result is in whole
        /// milliseconds, so delays under 1 ms report 0.
        /// </summary>
        private static async Task<long> MeasureThreadPoolDispatchDelayAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            await Task.Run(() => { }).ConfigureAwait(false);
            stopwatch.Stop();
            return stopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Example: a value of 10:15:30 with now at 10:16:00 gives "10:15:30 (30s前)", and null
        /// gives "N/A".
        /// </summary>
        private static string FormatTimestamp(DateTime? value, DateTime now)
        {
            if (!value.HasValue)
            {
                return "N/A";
            }

            var elapsed = now - value.Value;
            return $"{value:HH:mm:ss} ({elapsed.TotalSeconds:F0}s前)";
        }

        /// <summary>
        /// Returns "N/A" only when there is neither a path nor a positive elapsed time. Otherwise a
        /// blank path becomes "/", a blank method becomes "?", and a status of 0 or less is left
        /// out; for example, ("GET", "/api/x", 0, 1500) gives "GET /api/x 1500ms".
        /// </summary>
        private static string FormatRequest(string? method, string? path, int statusCode, long elapsedMilliseconds)
        {
            if (elapsedMilliseconds <= 0 && string.IsNullOrWhiteSpace(path))
            {
                return "N/A";
            }

            var safePath = string.IsNullOrWhiteSpace(path) ? "/" : path;
            var safeMethod = string.IsNullOrWhiteSpace(method) ? "?" : method;
            var statusText = statusCode > 0 ? $" {statusCode}" : string.Empty;
            return $"{safeMethod} {safePath}{statusText} {elapsedMilliseconds}ms";
        }

        private static string FormatRouteSummary(RequestRouteSummary route)
        {
            return $"{route.RouteKey} | count={route.RequestCount}, slow={route.SlowRequestCount}, fail={route.FailedRequestCount}, avg={route.AverageElapsedMilliseconds}ms, max={route.MaxElapsedMilliseconds}ms";
        }

        private static string FormatMethodSummary(MethodActivitySummary method)
        {
            return $"{method.MethodKey} | count={method.Count}, slow={method.SlowCount}, fail={method.FailedCount}, avg={method.AverageElapsedMilliseconds}ms, max={method.MaxElapsedMilliseconds}ms";
        }

        /// <summary>
        /// Keeps the result within maxLength. A 50-character name with maxLength 46 becomes its
        /// first 43 characters plus "...", 46 characters in all.
        /// </summary>
        private static string TrimDisplay(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "N/A";
            }

            return value.Length > maxLength ? value.Substring(0, maxLength - 3) + "..." : value;
        }

        private static string FormatPercent(double? value)
        {
            return value.HasValue ? $"{value.Value:F1}%" : "N/A";
        }

        /// <summary>
        /// Truncates to whole units. For example, 1,610,612,736 bytes gives 1536 here and 1 in
        /// FormatBytesGb.
        /// </summary>
        private static long FormatBytesMb(ulong bytes)
        {
            return (long)(bytes / 1024UL / 1024UL);
        }

        private static long FormatBytesGb(ulong bytes)
        {
            return (long)(bytes / 1024UL / 1024UL / 1024UL);
        }

        /// <summary>
        /// Chooses the unit by size: 500 gives "500 B/s", 1536 gives "1.5 KB/s", and 2,097,152
        /// gives "2.0 MB/s".
        /// </summary>
        private static string FormatBytesPerSecond(double? bytesPerSecond)
        {
            if (!bytesPerSecond.HasValue)
            {
                return "N/A";
            }

            var value = bytesPerSecond.Value;
            if (value >= 1024 * 1024)
            {
                return $"{value / 1024 / 1024:F1} MB/s";
            }

            if (value >= 1024)
            {
                return $"{value / 1024:F1} KB/s";
            }

            return $"{value:F0} B/s";
        }

        /// <summary>
        /// Returns a single "N/A" only when all three values are missing. Otherwise each missing
        /// value shows as "N/A" in its place, for example "1.25 / N/A / N/A".
        /// </summary>
        private static string FormatLoadAverage(double? loadAverage1m, double? loadAverage5m, double? loadAverage15m)
        {
            if (!loadAverage1m.HasValue && !loadAverage5m.HasValue && !loadAverage15m.HasValue)
            {
                return "N/A";
            }

            return $"{loadAverage1m?.ToString("F2") ?? "N/A"} / {loadAverage5m?.ToString("F2") ?? "N/A"} / {loadAverage15m?.ToString("F2") ?? "N/A"}";
        }

        /// <summary>
        /// Extends a streak by one when the condition holds and restarts it at 0 otherwise, so a
        /// single normal run clears any streak built up so far.
        /// </summary>
        private static int UpdateConsecutiveCount(bool condition, int currentCount)
        {
            return condition ? currentCount + 1 : 0;
        }

        #endregion
    }
}
