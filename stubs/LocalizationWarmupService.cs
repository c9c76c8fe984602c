// Plain stand-in for the framework's localization warm-up (NewLife.Cube.Services); this module holds no language resources to warm.
using Microsoft.Extensions.Hosting;

namespace NewLife.Cube.Services;

/// <summary>本地化预热服务</summary>
public class LocalizationWarmupService : IHostedService
{
    /// <summary>启动</summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>停止</summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
