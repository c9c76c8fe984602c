using Microsoft.AspNetCore.Routing;

namespace Cysano.NCube.Routing
{
    /// <summary>
    /// 配置路由接口
    /// </summary>
    public interface IRouteProvider
    {
        /// <summary>
        /// 注册路由
        /// </summary>
        /// <param name="endpointRouteBuilder"></param>
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        /// <summary>
        /// 路由存储优先级
        /// </summary>
        int Priority { get; }
    }
}
