/*
 * Registers the module's shared services and pipeline pieces: singleton activity trackers, a
 * localization warm-up hosted service, an event publisher, and Brotli/Gzip response compression.
 * Every IConsumer<> implementation found is registered under each of its closed consumer
 * interfaces. The publisher and consumers go into ObjectContainer, not into the
 * IServiceCollection. ConfigureMiddleware adds RequestActivityMiddleware, which resolves the
 * RequestActivityTracker singleton registered here, so that registration must stay in place.
 * ConfigureVirtualFileSystem exposes this assembly's embedded resources.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NewLife;
using NewLife.Cube;
using NewLife.Cube.Services;
using NewLife.Log;
using NewLife.Model;
using Cysano.Events;
using Cysano.Infrastructure;
using Cysano.NCube.Diagnostics;
using Cysano.NCube.Events;
using Cysano.NCube.Middleware;
using Cysano.VirtualFileSystem;
using System;
using System.IO.Compression;
using System.Linq;

namespace Cysano.NCube;

/// <summary>
/// API模块启动物
/// </summary>
public  class DHStartup: ICysanoStartup
{

    public void Configure(IApplicationBuilder application)
    {
        // Only responses written by middleware and endpoints added after this point pass through
        // compression.
        application.UseResponseCompression();
        XTrace.WriteLine("启用响应压缩中间件");
    }

    public void ConfigureArea()
    {
      
    }

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
        // The trackers are singletons, so their counters build up across all requests for as long
        // as the host lives.
        services.AddSingleton<HostResourceTracker>();
        services.AddSingleton<MethodActivityTracker>();
        services.AddSingleton<RequestActivityTracker>();
        services.AddHostedService<LocalizationWarmupService>();

        //添加 IEventPublisher
        ObjectContainer.Current.AddSingleton<IEventPublisher, EventPublisher>();

        //将实现 IConsumer<> 的每个类注册为其自己的服务
        var typeFinder = ObjectContainer.Provider.GetCysanoService<ITypeFinder>();

        // If no ITypeFinder resolves, the null-conditional and the empty-array fallback leave the
        // loop with nothing to register instead of throwing.
        var consumers = typeFinder?.FindClassesOfType(typeof(IConsumer<>), true) ?? Array.Empty<Type>();

        foreach (var consumer in consumers)
        {
            // The predicate keeps each generic interface whose open definition is IConsumer<>. A
            // class that implements IConsumer<A> and IConsumer<B> is therefore registered twice as
            // a scoped service, once for each interface.
            foreach (var findInterface in consumer.FindInterfaces((type, criteria) =>
            {
                return type.IsGenericType && ((Type)criteria).IsAssignableFrom(type.GetGenericTypeDefinition());
            }, typeof(IConsumer<>)))
            {
                ObjectContainer.Current.AddScoped(findInterface, consumer);
            }
        }

        services.AddResponseCompression(options =>
        {
            // Compression over HTTPS stays off, so the length of a compressed page that mixes
            // secrets with reflected input can't leak those secrets.
            options.EnableForHttps = false;

            // When a client accepts both encodings with equal quality, the provider listed first,
            // Brotli, is chosen.
            options.Providers.Add<BrotliCompressionProvider>();
            options.Providers.Add<GzipCompressionProvider>();

            // Concat keeps the framework's default MIME types and appends these. A type that
            // appears twice still just matches.
            options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] {
                                                           // JSON 和 XML 数据
                                                           "application/json",
                                                           "application/xml",
                                                           // 文本文件
                                                           "text/plain",
                                                           "text/css",
                                                           "application/javascript",
                                                       });

            // 排除已经压缩的文件类型
            options.ExcludedMimeTypes = new[] {
                                           "image/jpeg",
                                           "image/png",
                                           "application/octet-stream",
                                       };
        });

        // 配置 Brotli 压缩选项（层级为 Fastest）
        services.Configure<BrotliCompressionProviderOptions>(options =>
        {
            // Fastest gives up compression ratio to spend less CPU on each response; Gzip below
            // uses the same trade-off.
            options.Level = CompressionLevel.Fastest;
        });

        // 配置 Gzip 压缩选项
        services.Configure<GzipCompressionProviderOptions>(options =>
        {
            options.Level = CompressionLevel.Fastest;
        });

    }

    public void UseDHEndpoints(IEndpointRouteBuilder endpoints)
    {
      
    }

    public void ConfigureVirtualFileSystem(DHVirtualFileSystemOptions options)
    {
        // The file set is rooted at this class's namespace, so embedded resources are found by
        // paths relative to it.
        options.FileSets.AddEmbedded<DHStartup>(typeof(DHStartup).Namespace);
    }

    /// <summary>
    /// 替换菜单
    /// </summary>
    public void ChangeMenu()
    {
       
    }


    public void Update()
    {
      
    }

    public void ConfigureMiddleware(IApplicationBuilder application)
    {
        // The middleware checks EnableRequestActivityTracking itself on each request.
        application.UseMiddleware<RequestActivityMiddleware>();
    }

    public void BeforeRouting(IApplicationBuilder application)
    {
       
    }

    public void AfterAuth(IApplicationBuilder application)
    {
        
    }

    public void ProcessData()
    {
       
    }

    /// <summary> 启动顺序 </summary>
    public int StartupOrder => 1;

    /// <summary>
    /// Set to 0 here, the same value AuthorizationStartup uses.
    /// </summary>
    public int ConfigureOrder => 0;
}
