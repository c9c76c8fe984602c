using Microsoft.AspNetCore.Authorization;

namespace Cysano.Permissions.Authorization.Policies;

/// <summary>
/// JWT授权要求：请求的用户已通过 Bearer 令牌认证
/// </summary>
public class JsonWebTokenAuthorizationRequirement : IAuthorizationRequirement
{
}
