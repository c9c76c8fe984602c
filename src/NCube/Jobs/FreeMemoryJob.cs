/*
 * A cron job, disabled by default and scheduled every five minutes, reads machine and process
 * memory and logs it. It calls NativeHelper.FreeMemory when the available-memory percentage falls
 * below Percentage, or when the process working set in MB exceeds GCMemory. A threshold of zero or
 * less turns its check off. Both checks can trigger in the same run, which calls FreeMemory twice.
 */
using NewLife;
using NewLife.Cube.Jobs;
using NewLife.Log;
using Cysano.Systems;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Cysano.NCube.Jobs;

public class FreeMemoryArgument
{
    /// <summary>
    /// 剩余内存占比低于设置占比则释放使用内存
    /// </summary>
    public Double Percentage { get; set; }

    /// <summary>
    /// GC内存超过设置值则释放使用内存
    /// </summary>
    public Double GCMemory { get; set; }
}

/// <summary>定时任务服务</summary>
[DisplayName("清理内存")]
[Description("定时判断内存占比来清理内存，Percentage为百分比的值，不带%；GCMemory单位为MB,先判断是否低于总内存剩余百分比，再判断是否当前应用内存是否超出，为0时不判断。格式如{\"Percentage\": 10,\"GCMemory\": 1000}")]
[CronJob("FreeMemory", "0 */5 * * * ? *", Enable = false)]
public class FreeMemoryService : CubeJobBase<FreeMemoryArgument>
{
    private readonly ITracer? _tracer;

    public FreeMemoryService(ITracer? tracer) => _tracer = tracer;

    /// <summary>任务逻辑</summary>
    protected override async Task<String> OnExecute(FreeMemoryArgument argument)
    {
        using var span = _tracer?.NewSpan("FreeMemory", argument);

        await MachineInfo.RegisterAsync().ConfigureAwait(false);
        var m = MachineInfo.Current ?? new MachineInfo();
        m.Refresh();
        // Integer division converts bytes to MB and drops the remainder; 17179869184 bytes becomes
        // 16384.
        var memory = m.Memory / 1024 / 1024;   // 总内存
        var availableMemory = m.AvailableMemory / 1024 / 1024;   //可用内存
        //当前程序已用内存
        var usedMemory = GetUsedMemory() / 1048576;
        //当前程序虚拟内存
        var virtualMemory = GetVirtualMemory() / 1048576;
        // 内存占比
        var percentage = (Double)availableMemory / memory * 100;
        XTrace.WriteLine($"当前服务器资源  内存总量:{memory}MB  可用内存：{availableMemory}MB  占比：{percentage}%  当前应用已用内存: {usedMemory} MB  当前应用虚拟内存: {virtualMemory} MB");
        // 当前可用内存占比小于设置值则释放内存
        if(argument.Percentage > 0)
        {
            // With Percentage set to 10, the 12.5 above is not lower, so nothing is freed.
            if (percentage < argument.Percentage)
            {
                XTrace.WriteLine($"当前内存占比{percentage}小于{argument.Percentage}，开始释放内存");
                NativeHelper.FreeMemory();
            } else
            {
                XTrace.WriteLine($"当前内存占比{percentage}大于{argument.Percentage}，不释放内存");
            }
        }
        
        if(argument.GCMemory > 0)
        {
            // The comparison is strict: GCMemory 1000 against a 1200 MB working set frees memory,
            // while exactly 1000 does not.
            if(argument.GCMemory < usedMemory)
            {
                XTrace.WriteLine($"当前应用已用内存{usedMemory}MB大于{argument.GCMemory}MB，开始释放内存");
                NativeHelper.FreeMemory();
            }
            else
            {
                XTrace.WriteLine($"当前应用已用内存{usedMemory}MB小于{argument.GCMemory}MB，不释放内存");
            }
        }

        return "OK";
    }



    /// <summary>
    /// 获取当前程序已用内存
    /// </summary>
    /// <returns></returns>
    private static long GetUsedMemory()
    {
        var curProcess = Process.GetCurrentProcess();
        return curProcess.WorkingSet64;
    }

    /// <summary>
    /// 获取当前程序虚拟内存
    /// </summary>
    /// <returns></returns>
    private static long GetVirtualMemory()
    {
        var curProcess = Process.GetCurrentProcess();
        return curProcess.VirtualMemorySize64;
    }
}
