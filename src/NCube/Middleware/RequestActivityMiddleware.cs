/*
 * When EnableRequestActivityTracking is on, this middleware reports each request's start and stop
 * to the RequestActivityTracker singleton, with method, path, status, elapsed milliseconds and a
 * failure flag. It logs every failure and every slow request. When the setting is off, the request
 * simply passes through. Exceptions are logged and rethrown, so handlers further out still see
 * them.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NewLife;
using NewLife.Configuration;
using NewLife.Log;
using Cysano.NCube.Diagnostics;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Cysano.NCube.Middleware;

/// <summary>
/// HTTP请求级异常监控中间件：追踪每个请求的执行次数、耗时与异常，慢请求及异常写入日志。
/// </summary>
public sealed class RequestActivityMiddleware
{
    private readonly RequestDelegate _next;

    public RequestActivityMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!Config<DHSetting>.Current.EnableRequestActivityTracking)
        {
            await _next.Invoke(context).ConfigureAwait(false);
            return;
        }

        var tracker = context.RequestServices.GetRequiredService<RequestActivityTracker>();
        var method = context.Request.Method;
        // An empty path value is recorded as "/".
        var path = context.Request.Path.Value ?? "/";

        tracker.OnRequestStart(method, path);

        var startTimestamp = Stopwatch.GetTimestamp();
        var failed = false;
        try
        {
            await _next.Invoke(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failed = true;
            XTrace.WriteException(ex);
            throw;
        }
        finally
        {
            // The cast truncates, so 1200.9 ms is recorded as 1200.
            var elapsedMs = (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
            // A thrown exception is recorded as 500, because the response status may still hold
            // its earlier value when downstream code throws.
            var statusCode = failed ? 500 : context.Response.StatusCode;
            tracker.OnRequestStop(method, path, statusCode, elapsedMs, failed);

            // With a 1000 ms threshold, a request that returns 200 after 1200 ms is logged, as is
            // any failure regardless of time.
            if (failed || elapsedMs >= tracker.SlowRequestThresholdMilliseconds)
            {
                XTrace.WriteLine($"HTTP请求异常监控: {method} {path} => {statusCode}, 耗时 {elapsedMs}ms, failed={failed}");
            }
        }
    }
}
