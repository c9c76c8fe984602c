/*
 * Registers the authentication and authorization services. It adds a "jwt" authorization policy
 * built on JsonWebTokenAuthorizationRequirement and makes the "Bearer" scheme the default for
 * authenticate and challenge. It also adds cookie, Cysano JWT bearer and Basic handlers, and fills
 * the JWT options from DHSetting. Every other startup hook in this class is empty.
 * AuthorizeControllerModelConvention adds an AuthorizeFilter for the "jwt" policy to each
 * controller it is applied to, so those controllers require that policy.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NewLife.Configuration;
using Cysano.Infrastructure;
using Cysano.NCube.Common;
using Cysano.Permissions.Authorization.Policies;
using Cysano.Permissions.Extensions;
using Cysano.Security;
using Cysano.VirtualFileSystem;

namespace Cysano.NCube;

/// <summary>
/// API模块启动物
/// </summary>
public  class AuthorizationStartup: ICysanoStartup
{
    /// <summary>
    /// Sets where this startup runs among ICysanoStartup implementations; DHStartup uses 1 here.
    /// </summary>
    public int StartupOrder => 700;

    public int ConfigureOrder => 0;

    public void AfterAuth(IApplicationBuilder application)
    {
        
    }

    public void BeforeRouting(IApplicationBuilder application)
    {
      
    }

    public void ChangeMenu()
    {

    }

    public void Configure(IApplicationBuilder application)
    {
       
    }

    public void ConfigureArea()
    {
       
    }

    public void ConfigureMiddleware(IApplicationBuilder application)
    {
      
    }

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
        services.AddAuthorization(options =>
        {
            // The policy name "jwt" must match the string passed to AuthorizeFilter in
            // AuthorizeControllerModelConvention. If the names differ, the filter finds no policy
            // and fails when a request arrives.
            options.AddPolicy("jwt", policy =>
                policy.Requirements.Add(new JsonWebTokenAuthorizationRequirement()));
        })
          .AddAuthentication(options =>
          {
              // With both defaults set to "Bearer", any endpoint that names no scheme is
              // authenticated and challenged by the handler registered under "Bearer", not by the
              // cookie scheme.
              options.DefaultAuthenticateScheme = "Bearer";
              options.DefaultChallengeScheme = "Bearer";
          })
          .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, o =>
          {
              // These redirects only apply when the cookie scheme is challenged or forbidden by
              // name, because the defaults point to Bearer.
              o.LoginPath = new PathString("/Login");
              o.AccessDeniedPath = new PathString("/Site/Error/Forbidden");
          })
          .AddCysanoJwtBearer()
          .AddBasic();
         
        // Each option is copied field by field from JwtOptions when the callback runs, so the options
        // reflect the settings current then; a setting added there must also be mapped here to take
        // effect.
        services.AddJwt(options =>
        {
            options.Secret = Config<DHSetting>.Current.JwtOptions.Secret;
            options.Issuer = Config<DHSetting>.Current.JwtOptions.Issuer;
            options.Audience = Config<DHSetting>.Current.JwtOptions.Audience;
            options.AccessExpireMinutes = Config<DHSetting>.Current.JwtOptions.AccessExpireMinutes;
            options.RefreshExpireMinutes = Config<DHSetting>.Current.JwtOptions.RefreshExpireMinutes;
            options.ThrowEnabled = Config<DHSetting>.Current.JwtOptions.ThrowEnabled;
        });
    }

    public void ConfigureVirtualFileSystem(DHVirtualFileSystemOptions options)
    {
      
    }

    public void ProcessData()
    {

    }

    public void Update()
    {

    }

    public void UseDHEndpoints(IEndpointRouteBuilder endpoints)
    {
        
    }
}

/// <summary>
/// 为控制器配置统一授权。
/// </summary>
public class AuthorizeControllerModelConvention : IControllerModelConvention
{
    public void Apply(ControllerModel controller)
    {
        // Each call adds a new filter, so applying the convention twice to one controller
        // evaluates the same policy twice.
        controller.Filters.Add(new AuthorizeFilter("jwt"));
    }
}
