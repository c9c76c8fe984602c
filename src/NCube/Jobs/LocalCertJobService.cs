/*
 * A job scheduled daily at 01:00:00 runs "dotnet dev-certs https" and logs each line of the tool's
 * output. It returns an already completed "OK".
 */
using NewLife;
using NewLife.Cube.Jobs;
using NewLife.Log;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Cysano.NCube.Jobs;

public class LocalCertJobArgument
{
}

/// <summary>定时任务服务</summary>
[DisplayName("本地开发者证书部署")]
[Description("本地开发者证书部署")]
[CronJob("LocalCertJob", "0 0 1 * * ? *", Enable = true)]
public class LocalCertJobService : CubeJobBase<LocalCertJobArgument>
{
    private readonly ITracer? _tracer;

    public LocalCertJobService(ITracer? tracer) => _tracer = tracer;

    /// <summary>任务逻辑</summary>
    protected override Task<String> OnExecute(LocalCertJobArgument argument)
    {
        // Because the method is synchronous, the span is disposed only after RunNew returns, so it
        // covers the whole command.
        using var span = _tracer?.NewSpan("LocalCertJob", argument);
        if (Runtime.Windows)
        {
            // The --trust flag, which asks the tool to trust the certificate, is passed only on
            // Windows; on other platforms the certificate is only created.
            NewLife.ProcessHelper.RunNew("dotnet", "dev-certs https --trust", 10000, delegate (String e)
            {
                XTrace.WriteLine("执行本地开发者证书部署输出内容:" + e);
            });
        }
        else
        {
            NewLife.ProcessHelper.RunNew("dotnet", "dev-certs https", 10000, delegate (String e)
            {
                XTrace.WriteLine("执行本地开发者证书部署输出内容:" + e);
            });
        }
        return Task.FromResult("OK");
    }
}
