/*
 * Adds the Bearer scheme, whose validation parameters are built from JwtOptions when the named
 * JwtBearerOptions are first resolved, so JwtOptions may be configured before or after this call.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Cysano.Security;

/// <summary>
/// JWT Bearer 认证扩展
/// </summary>
public static class JwtBearerExtensions
{
    /// <summary>添加 Bearer 认证方案，按已配置的 JwtOptions 校验签名、签发者、接收者与有效期</summary>
    public static AuthenticationBuilder AddCysanoJwtBearer(this AuthenticationBuilder builder)
    {
        // The options are named for the Bearer scheme, so the handler AddJwtBearer registers picks
        // them up.
        builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<IOptions<JwtOptions>>((options, jwtOptions) =>
            {
                // The UTF-8 bytes of Secret form the HMAC key, and a null Secret makes GetBytes
                // throw at that first resolution.
                var jwt = jwtOptions.Value;
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.Secret)),
                    ValidateIssuer = true,
                    ValidIssuer = jwt.Issuer,
                    ValidateAudience = true,
                    ValidAudience = jwt.Audience,
                    ValidateLifetime = true,
                };
            });

        // The empty delegate leaves the setup to the Configure above.
        return builder.AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, _ => { });
    }
}
