// Stand-in for the framework's scheduled-job base (NewLife.Cube.Jobs), which no registry serves: the members the jobs here call.
using NewLife.Serialization;

namespace NewLife.Cube.Jobs;

/// <summary>定时作业基类，宿主按名称调度并调用 Execute</summary>
public abstract class CubeJobBase
{
    /// <summary>执行作业，参数为 JSON 字符串</summary>
    public abstract Task<String> Execute(String argument);
}

/// <summary>带参数的定时作业基类</summary>
/// <typeparam name="TArgument">作业参数</typeparam>
public abstract class CubeJobBase<TArgument> : CubeJobBase where TArgument : class, new()
{
    /// <summary>把 JSON 参数读成 TArgument（为空时新建一个）后执行作业</summary>
    public override async Task<String> Execute(String argument)
    {
        var arg = String.IsNullOrWhiteSpace(argument) ? new TArgument() : argument.ToJsonEntity<TArgument>() ?? new TArgument();

        return await OnExecute(arg).ConfigureAwait(false) ?? String.Empty;
    }

    /// <summary>作业逻辑</summary>
    protected abstract Task<String?> OnExecute(TArgument argument);
}

/// <summary>定时作业特性：名称、Cron 表达式与是否启用</summary>
[AttributeUsage(AttributeTargets.Class)]
public class CronJobAttribute(String name, String cron) : Attribute
{
    /// <summary>名称</summary>
    public String Name { get; } = name;

    /// <summary>Cron 表达式</summary>
    public String Cron { get; } = cron;

    /// <summary>是否启用</summary>
    public Boolean Enable { get; set; }
}

/// <summary>作业启停回调</summary>
public interface ICubeJobEnableHandler
{
    /// <summary>作业启用状态改变时</summary>
    void OnEnabledChanged(DH.Entity.CronJob job, Boolean enabled);
}
