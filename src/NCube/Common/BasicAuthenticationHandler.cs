/*
 * Authenticates requests that carry an HTTP Basic header: it decodes the base64 "name:password",
 * checks them with ManageProvider.Login and, on a match, issues a ticket holding the user's ID and
 * name under this scheme. A missing header or another scheme gives NoResult, which leaves the
 * request to other handlers, while a malformed header or a wrong password gives Fail. A challenge
 * answers 401 with the configured realm.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NewLife.Cube;

namespace Cysano.NCube.Common;

/// <summary>
/// Basic认证处理器
/// </summary>
public class BasicAuthenticationHandler : AuthenticationHandler<BasicAuthenticationOptions>
{
    public BasicAuthenticationHandler(IOptionsMonitor<BasicAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    /// <summary>解析 Authorization 头中的用户名与密码并登录</summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // The scheme is compared without regard to case, so "basic" is accepted too.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
            || !String.Equals(header.Scheme, BasicAuthenticationDefaults.AuthenticationScheme, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        String name, password;
        try
        {
            // A missing parameter decodes to an empty string, which has no colon and fails below.
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? String.Empty));
            // The split is at the first colon, so "a:b:c" gives the name "a" and the password
            // "b:c".
            var index = credentials.IndexOf(':');
            if (index < 0) return Task.FromResult(AuthenticateResult.Fail("Basic认证头格式错误"));

            name = credentials[..index];
            password = credentials[(index + 1)..];
        }
        catch (FormatException)
        {
            // Convert.FromBase64String throws FormatException on text that is not valid base64.
            return Task.FromResult(AuthenticateResult.Fail("Basic认证头格式错误"));
        }

        var user = ManageProvider.Login(name, password);
        if (user == null) return Task.FromResult(AuthenticateResult.Fail("用户名或密码错误"));

        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.ID.ToString()),
            new Claim(ClaimTypes.Name, user.Name),
        };
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
    }

    /// <summary>质询：401 并带上领域</summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = 401;
        // A realm of X gives the header value Basic realm="X".
        Response.Headers.WWWAuthenticate = $"Basic realm=\"{Options.Realm}\"";
        return Task.CompletedTask;
    }
}
