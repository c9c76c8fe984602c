// Stand-in for the framework's web helpers (NewLife.Cube), which no registry serves: only GetUserHost, which the controller calls.
using Microsoft.AspNetCore.Http;

namespace NewLife.Cube;

/// <summary>Http上下文扩展</summary>
public static class HttpContextExtensions
{
    /// <summary>获取客户端地址：优先代理头 X-Forwarded-For 的第一项，其次 X-Real-IP，最后连接的远程地址</summary>
    public static String? GetUserHost(this HttpContext context)
    {
        var forwarded = context.Request.Headers["X-Forwarded-For"].ToString();
        if (!String.IsNullOrWhiteSpace(forwarded)) return forwarded.Split(',')[0].Trim();

        var realIp = context.Request.Headers["X-Real-IP"].ToString();
        if (!String.IsNullOrWhiteSpace(realIp)) return realIp.Trim();

        var ip = context.Connection.RemoteIpAddress;
        if (ip?.IsIPv4MappedToIPv6 == true) ip = ip.MapToIPv4();
        return ip?.ToString();
    }
}
