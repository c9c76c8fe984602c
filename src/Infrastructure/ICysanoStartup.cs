using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cysano.VirtualFileSystem;

namespace Cysano.Infrastructure;

/// <summary>
/// 模块启动物，宿主按 StartupOrder 配置服务，按 ConfigureOrder 配置管道
/// </summary>
public interface ICysanoStartup
{
    /// <summary>配置服务</summary>
    void ConfigureServices(IServiceCollection services, IConfiguration configuration, IWebHostEnvironment webHostEnvironment);

    /// <summary>配置管道</summary>
    void Configure(IApplicationBuilder application);

    /// <summary>配置中间件</summary>
    void ConfigureMiddleware(IApplicationBuilder application);

    /// <summary>路由之前</summary>
    void BeforeRouting(IApplicationBuilder application);

    /// <summary>认证授权之后</summary>
    void AfterAuth(IApplicationBuilder application);

    /// <summary>注册终结点</summary>
    void UseDHEndpoints(IEndpointRouteBuilder endpoints);

    /// <summary>配置虚拟文件系统</summary>
    void ConfigureVirtualFileSystem(DHVirtualFileSystemOptions options);

    /// <summary>配置区域</summary>
    void ConfigureArea();

    /// <summary>替换菜单</summary>
    void ChangeMenu();

    /// <summary>升级</summary>
    void Update();

    /// <summary>处理数据</summary>
    void ProcessData();

    /// <summary>启动顺序</summary>
    Int32 StartupOrder { get; }

    /// <summary>配置顺序</summary>
    Int32 ConfigureOrder { get; }
}
