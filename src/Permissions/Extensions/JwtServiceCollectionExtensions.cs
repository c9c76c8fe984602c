/*
 * Binds JwtOptions through the given delegate and registers the requirement's handler as a
 * singleton, so one handler and one options value serve every request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Cysano.Permissions.Authorization.Policies;

namespace Cysano.Permissions.Extensions;

/// <summary>
/// JWT服务注册扩展
/// </summary>
public static class JwtServiceCollectionExtensions
{
    /// <summary>配置 JwtOptions 并注册 JWT 授权要求的处理器</summary>
    public static IServiceCollection AddJwt(this IServiceCollection services, Action<JwtOptions> configureOptions)
    {
        services.Configure(configureOptions);
        services.AddSingleton<IAuthorizationHandler, JsonWebTokenAuthorizationHandler>();
        return services;
    }
}
