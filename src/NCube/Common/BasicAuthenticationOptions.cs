using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cysano.NCube.Common;

/// <summary>
/// Basic认证选项
/// </summary>
public class BasicAuthenticationOptions : AuthenticationSchemeOptions, IOptions<BasicAuthenticationOptions>
{
    /// <summary>服务集合</summary>
    public IServiceCollection ServiceCollection { get; set; }

    /// <summary>质询时返回的领域</summary>
    public String Realm { get; set; }

    /// <summary>选项本身</summary>
    public BasicAuthenticationOptions Value => this;
}
