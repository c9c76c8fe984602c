using NewLife.Model;

namespace Cysano.Infrastructure;

/// <summary>
/// 服务提供者扩展，转交 NewLife 的 ModelExtension（其方法名与微软扩展冲突）
/// </summary>
public static class ServiceProviderExtensions
{
    /// <summary>获取服务</summary>
    public static T? GetCysanoService<T>(this IServiceProvider provider) => ModelExtension.GetService<T>(provider);

    /// <summary>获取服务的全部实现</summary>
    public static IEnumerable<T> GetCysanoServices<T>(this IServiceProvider provider) => ModelExtension.GetServices<T>(provider);
}
