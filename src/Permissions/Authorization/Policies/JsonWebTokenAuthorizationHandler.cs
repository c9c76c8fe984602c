/*
 * Satisfies the JWT requirement for any authenticated user, whatever scheme signed them in;
 * otherwise it fails the requirement, or throws UnauthorizedAccessException when ThrowEnabled is
 * set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Cysano.Permissions.Authorization.Policies;

/// <summary>
/// JWT授权处理器
/// </summary>
public class JsonWebTokenAuthorizationHandler : AuthorizationHandler<JsonWebTokenAuthorizationRequirement>
{
    private readonly JwtOptions _options;

    /// <summary>
    /// The options are read once here, so this instance keeps the values it was built with.
    /// </summary>
    public JsonWebTokenAuthorizationHandler(IOptions<JwtOptions> options) => _options = options.Value;

    /// <summary>已认证则满足要求，否则失败，或在 ThrowEnabled 时抛出未授权异常</summary>
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, JsonWebTokenAuthorizationRequirement requirement)
    {
        if (context.User?.Identity?.IsAuthenticated == true)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        if (_options.ThrowEnabled) throw new UnauthorizedAccessException("未通过JWT认证");

        context.Fail();
        return Task.CompletedTask;
    }
}
