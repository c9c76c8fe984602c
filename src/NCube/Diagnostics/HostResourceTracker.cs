/*
 * Takes point-in-time readings of the host's CPU, memory, disk, load average and network traffic
 * and packs them into a HostResourceSnapshot. Memory, disk and load are read fresh on each call:
 * from /proc files on Linux, from Win32 calls on Windows, and through DriveInfo for disk. Where a
 * source is absent or fails, the reading falls back to zeros or nulls. CPU usage and network rates
 * are deltas, so each capture compares its counters with those kept from the previous capture, and
 * the first call returns null for them. Captures run under a lock because they read and replace
 * those shared previous samples.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Cysano.NCube.Diagnostics;

public sealed class HostResourceTracker
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// Counters from the previous capture. They are null until the first capture and are replaced
    /// at the end of every capture.
    /// </summary>
    private CpuSample? _lastCpuSample;
    private NetworkSample? _lastNetworkSample;

    public HostResourceSnapshot CaptureSnapshot()
    {
        lock (_syncRoot)
        {
            // One timestamp serves both the CPU and the network sample, so the network interval
            // runs from one capture's start to the next.
            var timestamp = DateTime.UtcNow;
            var memoryInfo = ReadMemoryInfo();
            var diskInfo = ReadDiskInfo();
            var loadAverageInfo = ReadLoadAverage();
            var cpuSample = ReadCpuSample(timestamp);
            var cpuUsagePercent = CalculateCpuUsage(cpuSample, _lastCpuSample);
            // The sample is stored only after the usage is computed, because the calculation needs
            // the older sample.
            _lastCpuSample = cpuSample;

            var networkSample = ReadNetworkSample(timestamp);
            var networkRates = CalculateNetworkRates(networkSample, _lastNetworkSample);
            _lastNetworkSample = networkSample;

            // On Linux without a MemAvailable line, available stays 0, so this reports 100
            // percent.
            var memoryUsagePercent = CalculateUsagePercent(
                memoryInfo.TotalMemoryBytes,
                memoryInfo.TotalMemoryBytes - memoryInfo.AvailableMemoryBytes);
            var diskUsagePercent = CalculateUsagePercent(
                diskInfo.TotalBytes,
                diskInfo.TotalBytes - diskInfo.FreeBytes);

            return new HostResourceSnapshot
            {
                MachineName = Environment.MachineName,
                OperatingSystem = RuntimeInformation.OSDescription,
                CpuUsagePercent = cpuUsagePercent,
                TotalMemoryBytes = memoryInfo.TotalMemoryBytes,
                AvailableMemoryBytes = memoryInfo.AvailableMemoryBytes,
                MemoryUsagePercent = memoryUsagePercent,
                DiskRoot = diskInfo.RootPath,
                DiskTotalBytes = diskInfo.TotalBytes,
                DiskFreeBytes = diskInfo.FreeBytes,
                DiskUsagePercent = diskUsagePercent,
                LoadAverage1m = loadAverageInfo.LoadAverage1m,
                LoadAverage5m = loadAverageInfo.LoadAverage5m,
                LoadAverage15m = loadAverageInfo.LoadAverage15m,
                NetworkReceiveBytesPerSecond = networkRates.ReceiveBytesPerSecond,
                NetworkSendBytesPerSecond = networkRates.SendBytesPerSecond
            };
        }
    }

    /// <summary>
    /// Returns cumulative idle and total tick counts, which mean something only as differences
    /// between two samples. An unsupported platform or an unusable line yields 0 and 0, and
    /// CalculateCpuUsage turns a total that does not change into null.
    /// </summary>
    private static CpuSample ReadCpuSample(DateTime timestamp)
    {
        if (OperatingSystem.IsLinux())
        {
            var lines = File.ReadAllLines("/proc/stat");
            // The trailing space matches only the aggregate line, not the per-core cpu0, cpu1
            // lines.
            var line = lines.FirstOrDefault(l => l.StartsWith("cpu ", StringComparison.Ordinal));
            if (string.IsNullOrWhiteSpace(line))
            {
                return new CpuSample(timestamp, 0, 0);
            }

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Idle sits at index 4, after the label and three other counters, so fewer than five
            // parts cannot supply it.
            if (parts.Length < 5)
            {
                return new CpuSample(timestamp, 0, 0);
            }

            ulong total = 0;
            // Every numeric field after the label is added in, and unparseable fields are skipped.
            for (var index = 1; index < parts.Length; index++)
            {
                if (ulong.TryParse(parts[index], out var value))
                {
                    total += value;
                }
            }

            ulong.TryParse(parts.ElementAtOrDefault(4), out var idle);
            // iowait counts as idle time. If that field is missing, ElementAtOrDefault gives null,
            // the parse fails and iowait adds 0.
            ulong.TryParse(parts.ElementAtOrDefault(5), out var iowait);
            return new CpuSample(timestamp, idle + iowait, total);
        }

        if (OperatingSystem.IsWindows() && GetSystemTimes(out var idleTime, out var kernelTime, out var userTime))
        {
            var idle = ToUInt64(idleTime);
            // Kernel time from GetSystemTimes includes idle time, so kernel plus user is the whole
            // and idle is a part of it.
            var total = ToUInt64(kernelTime) + ToUInt64(userTime);
            return new CpuSample(timestamp, idle, total);
        }

        return new CpuSample(timestamp, 0, 0);
    }

    /// <summary>
    /// Busy share of the ticks between two samples. Example: total 1000 to 1200 and idle 800 to 950
    /// give deltas 200 and 150, so (1 - 0.75) * 100 = 25 percent.
    /// </summary>
    private static double? CalculateCpuUsage(CpuSample current, CpuSample? previous)
    {
        if (previous is null)
        {
            return null;
        }

        var totalDelta = current.Total - previous.Value.Total;
        if (totalDelta == 0)
        {
            return null;
        }

        var idleDelta = current.Idle - previous.Value.Idle;
        var value = (1.0 - (double)idleDelta / totalDelta) * 100.0;
        // The clamp keeps the value between 0 and 100 even when the idle delta exceeds the total
        // delta.
        return Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// /proc/meminfo reports kB, and ParseKbLine converts each value to bytes. A missing line
    /// leaves its value at 0.
    /// </summary>
    private static MemoryInfo ReadMemoryInfo()
    {
        if (OperatingSystem.IsLinux())
        {
            ulong total = 0;
            ulong available = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                {
                    total = ParseKbLine(line);
                    continue;
                }

                if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                {
                    available = ParseKbLine(line);
                }
            }

            return new MemoryInfo(total, available);
        }

        if (OperatingSystem.IsWindows())
        {
            // The constructor has already set dwLength to the structure size, which the call
            // requires before it fills the rest.
            var status = new MEMORYSTATUSEX();
            if (GlobalMemoryStatusEx(status))
            {
                return new MemoryInfo(status.ullTotalPhys, status.ullAvailPhys);
            }
        }

        return new MemoryInfo(0, 0);
    }

    private static DiskInfo ReadDiskInfo()
    {
        try
        {
            // On Windows this is the drive holding the application, for example "D:\\" for a base
            // directory on D, with "C:\\" if no root comes back.
            var rootPath = OperatingSystem.IsWindows()
                ? Path.GetPathRoot(AppContext.BaseDirectory) ?? "C:\\"
                : "/";
            var drive = new DriveInfo(rootPath);
            return new DiskInfo(rootPath, (ulong)drive.TotalSize, (ulong)drive.AvailableFreeSpace);
        }
        catch
        {
            // Zero totals make CalculateUsagePercent return null for the disk.
            return new DiskInfo(OperatingSystem.IsWindows() ? "C:\\" : "/", 0, 0);
        }
    }

    /// <summary>
    /// Load averages exist only on Linux, and every other platform gets three nulls.
    /// </summary>
    private static LoadAverageInfo ReadLoadAverage()
    {
        if (!OperatingSystem.IsLinux())
        {
            return new LoadAverageInfo(null, null, null);
        }

        try
        {
            var content = File.ReadAllText("/proc/loadavg");
            var parts = content.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                return new LoadAverageInfo(null, null, null);
            }

            // The first three fields of /proc/loadavg are the 1, 5 and 15 minute averages. Each
            // one parses on its own, so a bad field becomes null alone.
            return new LoadAverageInfo(
                ParseDouble(parts[0]),
                ParseDouble(parts[1]),
                ParseDouble(parts[2]));
        }
        catch
        {
            return new LoadAverageInfo(null, null, null);
        }
    }

    private static NetworkSample ReadNetworkSample(DateTime timestamp)
    {
        ulong received = 0;
        ulong sent = 0;

        // Byte counters of every interface that is up are summed, leaving out loopback and tunnel
        // interfaces.
        foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (networkInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                || networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                || networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            // An interface whose statistics throw is simply left out of this sample's sum.
            try
            {
                var stats = networkInterface.GetIPStatistics();
                received += (ulong)stats.BytesReceived;
                sent += (ulong)stats.BytesSent;
            }
            catch
            {
            }
        }

        return new NetworkSample(timestamp, received, sent);
    }

    private static NetworkRates CalculateNetworkRates(NetworkSample current, NetworkSample? previous)
    {
        if (previous is null)
        {
            return new NetworkRates(null, null);
        }

        // Example: received bytes going from 5,000,000 to 6,000,000 over 2 seconds give 500,000
        // bytes per second.
        var elapsedSeconds = (current.Timestamp - previous.Value.Timestamp).TotalSeconds;
        if (elapsedSeconds <= 0)
        {
            return new NetworkRates(null, null);
        }

        // A sum that drops, because an interface went away or failed its statistics, gives no rate
        // rather than a wrapped-around one.
        var receiveDelta = current.ReceivedBytes >= previous.Value.ReceivedBytes ? current.ReceivedBytes - previous.Value.ReceivedBytes : (ulong?)null;
        var sentDelta = current.SentBytes >= previous.Value.SentBytes ? current.SentBytes - previous.Value.SentBytes : (ulong?)null;
        // Dividing a null delta by the seconds gives null, so only the direction that dropped
        // loses its rate.
        return new NetworkRates(receiveDelta / elapsedSeconds, sentDelta / elapsedSeconds);
    }

    /// <summary>
    /// InvariantCulture makes "0.52" parse with a dot as the decimal point whatever the current
    /// culture is.
    /// </summary>
    private static double? ParseDouble(string value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    private static ulong ParseKbLine(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return 0;
        }

        // Example: "MemTotal:   16384 kB" splits into three parts, and 16384 * 1024 gives
        // 16,777,216 bytes.
        return ulong.TryParse(parts[1], out var kb) ? kb * 1024UL : 0;
    }

    /// <summary>
    /// A total of 0 means no reading was obtained, so the result is null rather than a division by
    /// zero.
    /// </summary>
    private static double? CalculateUsagePercent(ulong totalBytes, ulong usedBytes)
    {
        if (totalBytes == 0)
        {
            return null;
        }

        return Math.Clamp((double)usedBytes / totalBytes * 100.0, 0, 100);
    }

    /// <summary>
    /// The two 32-bit halves are joined back into one count. Example: high 1 and low 5 give
    /// 4,294,967,301.
    /// </summary>
    private static ulong ToUInt64(FILETIME fileTime)
        => ((ulong)fileTime.dwHighDateTime << 32) | fileTime.dwLowDateTime;

    /// <summary>
    /// Declared as a class so that it passes by reference and GlobalMemoryStatusEx writes straight
    /// into its fields. The field order must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private sealed class MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;

        public MEMORYSTATUSEX()
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>();
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// Internal value carriers between the reader methods and CaptureSnapshot.
    /// </summary>
    private readonly record struct CpuSample(DateTime Timestamp, ulong Idle, ulong Total);
    private readonly record struct MemoryInfo(ulong TotalMemoryBytes, ulong AvailableMemoryBytes);
    private readonly record struct DiskInfo(string RootPath, ulong TotalBytes, ulong FreeBytes);
    private readonly record struct LoadAverageInfo(double? LoadAverage1m, double? LoadAverage5m, double? LoadAverage15m);
    private readonly record struct NetworkSample(DateTime Timestamp, ulong ReceivedBytes, ulong SentBytes);
    private readonly record struct NetworkRates(double? ReceiveBytesPerSecond, double? SendBytesPerSecond);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

    /// <summary>
    /// The field order, low half first, matches the native layout that GetSystemTimes fills.
    /// </summary>
    private struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }
}
