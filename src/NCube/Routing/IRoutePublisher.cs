using Microsoft.AspNetCore.Routing;

namespace Cysano.NCube.Routing
{
    /// <summary>
    /// 路由发布
    /// </summary>
    public interface IRoutePublisher
    {
        /// <summary>
        /// 注册路由
        /// </summary>
        /// <param name="endpointRouteBuilder">路由</param>
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
    }
}
