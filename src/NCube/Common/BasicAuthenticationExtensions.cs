/*
 * Registers the Basic authentication scheme with ASP.NET Core through a chain of overloads. Each
 * overload forwards to the next one and fills in a default, until the four-argument form registers
 * the options and the handler. The parameterless overload uses the shared "Basic" scheme name. It
 * configures the options with the application's service collection and takes the realm from the
 * current SysConfig name.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using NewLife.Common;
using NewLife.Configuration;
using NewLife.Cube;

namespace Cysano.NCube.Common;

public static class BasicAuthenticationExtensions
{
    /// <summary>
    /// 添加Basic认证服务
    /// </summary>
    /// <param name="builder">认证构建器</param>
    public static AuthenticationBuilder AddBasic(this AuthenticationBuilder builder)
        => builder.AddBasic(BasicAuthenticationDefaults.AuthenticationScheme, o =>
        {
            // The options get the same service collection this builder registers into.
            o.ServiceCollection = builder.Services;
            o.Realm = Config<SysConfig>.Current.Name;
        });

    public static AuthenticationBuilder AddBasic(this AuthenticationBuilder builder, Action<BasicAuthenticationOptions> configureOptions)
        => builder.AddBasic(BasicAuthenticationDefaults.AuthenticationScheme, configureOptions);

    public static AuthenticationBuilder AddBasic(this AuthenticationBuilder builder, string authenticationScheme, Action<BasicAuthenticationOptions> configureOptions)
        => builder.AddBasic(authenticationScheme, displayName: null, configureOptions);

    public static AuthenticationBuilder AddBasic(this AuthenticationBuilder builder, string authenticationScheme, string? displayName, Action<BasicAuthenticationOptions> configureOptions)
    {
        // TryAddEnumerable skips the registration when the same implementation is already
        // registered for this service. Calling AddBasic several times therefore leaves one
        // singleton options entry.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IOptions<BasicAuthenticationOptions>, BasicAuthenticationOptions>());
        // Binds the scheme name to BasicAuthenticationHandler and applies configureOptions to the
        // named options for that scheme.
        return builder.AddScheme<BasicAuthenticationOptions, BasicAuthenticationHandler>(authenticationScheme, displayName, configureOptions);
    }
}
