/*
 * Immutable description of one host reading, set once through init-only properties: MachineName,
 * OperatingSystem and DiskRoot must be given when it is built, and every other property may be
 * left out.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using NewLife.Log;

namespace Cysano.NCube.Diagnostics;

/// <summary>
/// 主机资源快照。
/// </summary>
public sealed class HostResourceSnapshot
{
    public required string MachineName { get; init; }
    public required string OperatingSystem { get; init; }
    /// <summary>
    /// Nullable readings stay null when not supplied, unlike the ulong byte counts, which read as
    /// 0.
    /// </summary>
    public double? CpuUsagePercent { get; init; }
    public ulong TotalMemoryBytes { get; init; }
    public ulong AvailableMemoryBytes { get; init; }
    public double? MemoryUsagePercent { get; init; }
    public required string DiskRoot { get; init; }
    public ulong DiskTotalBytes { get; init; }
    public ulong DiskFreeBytes { get; init; }
    public double? DiskUsagePercent { get; init; }
    public double? LoadAverage1m { get; init; }
    public double? LoadAverage5m { get; init; }
    public double? LoadAverage15m { get; init; }
    public double? NetworkReceiveBytesPerSecond { get; init; }
    public double? NetworkSendBytesPerSecond { get; init; }
}
