/*
 * A cron job, running at second 15 of every minute, requests CurDomainUrl plus "/health" and logs
 * a message when the body is exactly "Healthy". Any other body logs nothing. Any exception is
 * logged along with the URL and then swallowed, so the job always returns "OK".
 */
using Microsoft.Extensions.DependencyInjection;
using NewLife.Configuration;
using NewLife.Cube.Jobs;
using NewLife.Log;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cysano.NCube.Jobs;

public class CheckHealthyArgument
{
}

/// <summary>定时任务服务</summary>
[DisplayName("检查网站状态")]
[Description("检查网站当前状态是否正常，防止休眠")]
[CronJob("CheckHealthy", "15 * * * * ? *", Enable = true)]
public class CheckHealthyService : CubeJobBase<CheckHealthyArgument>
{
    private readonly ITracer? _tracer;

    public CheckHealthyService(ITracer? tracer) => _tracer = tracer;

    /// <summary>任务逻辑</summary>
    protected override async Task<String> OnExecute(CheckHealthyArgument argument)
    {
        using var span = _tracer?.NewSpan("CheckHealthy", argument);
        try
        {
            using HttpClient httpClient = new HttpClient();

            string response = await httpClient.GetStringAsync(Config<DHSetting>.Current.CurDomainUrl.Trim('/') + "/health").ConfigureAwait(false);
            if (response == "Healthy")
            {
                XTrace.WriteLine("网站当前正常");
            }
        }
        catch (System.Exception ex)
        {
            XTrace.WriteException(ex);
            XTrace.WriteLine("请求异常：" + Config<DHSetting>.Current.CurDomainUrl.Trim('/') + "/health");
        }
        return "OK";
    }
}
