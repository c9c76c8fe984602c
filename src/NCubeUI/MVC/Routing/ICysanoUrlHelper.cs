using Microsoft.AspNetCore.Mvc;

namespace Cysano.NCubeUI.MVC.Routing
{
    /// <summary>
    /// 路由辅助，可生成安全HTML链接
    /// </summary>
    public interface ICysanoUrlHelper
    {
        /// <summary>
        /// 通用路由构造生成器,使用实体类型
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="values">参数</param>
        /// <param name="protocol">协议（http/https)</param>
        /// <param name="host">域名、IP</param>
        /// <param name="fragment">后缀片段</param>
        /// <returns></returns>
        Task<string> RouteGenericUrlAsync<TEntity>( object values = null,string protocol = null, string host = null, string fragment = null) where TEntity : BaseCysanoModel, ISlugSupported;

        /// <summary>
        /// 通用路由构造生成器,使用实体类型
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="values">参数</param>
        /// <param name="protocol">协议（http/https)</param>
        /// <param name="host">域名、IP</param>
        /// <param name="fragment">后缀片段</param>
        /// <returns></returns>
        string RouteGenericUrl<TEntity>( object values = null, string protocol = null, string host = null, string fragment = null) where TEntity : BaseCysanoModel, ISlugSupported;

        /// <summary>
        /// 通用路由构造URL生成器,使用实体类型,路由名称
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="routerName">路由名称</param>
        /// <param name="CurrentLanguage">当前语言</param>
        /// <param name="values">参数</param>
        /// <param name="protocol">协议（http/https)</param>
        /// <param name="host">域名、IP</param>
        /// <param name="fragment">后缀片段</param>
        /// <returns></returns>
        Task<string> RouteGenericUrlAsync<TEntity>(string routerName, string CurrentLanguage = null, object values = null, string protocol = null, string host = null, string fragment = null) where TEntity : BaseCysanoModel, ISlugSupported;
        /// <summary>
        /// 通用路由构造URL生成器,使用实体类型,路由名称
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="routerName">路由名称</param>
        /// <param name="CurrentLanguage">当前语言</param>
        /// <param name="values">参数</param>
        /// <param name="protocol">协议（http/https)</param>
        /// <param name="host">域名、IP</param>
        /// <param name="fragment">后缀片段</param>
        /// <returns></returns>
        string RouteGenericUrl<TEntity>( string routerName, string CurrentLanguage = null, object values = null, string protocol = null, string host = null, string fragment = null) where TEntity : BaseCysanoModel, ISlugSupported;

        /// <summary>
        /// 通用URL路由构造
        /// </summary>
        /// <param name="systemName">键</param>
        /// <param name="protocol">协议（http/https)</param>
        /// <param name="host">域名、IP</param>
        /// <param name="fragment">后缀片段</param>
        /// <returns>URL</returns>
        Task<string> RouteTopicUrlAsync( string systemName, string protocol = null, string host = null, string fragment = null);

        /// <summary>
        /// 通用URL路由构造
        /// </summary>
        /// <param name="systemName">键</param>
        /// <param name="protocol">协议（http/https)</param>
        /// <param name="host">域名、IP</param>
        /// <param name="fragment">后缀片段</param>
        /// <returns></returns>
        string RouteTopicUrl( string systemName, string protocol = null, string host = null, string fragment = null);

        /// <summary>
        /// 通用路由构造
        /// </summary>
        /// <param name="helper">URL构造工具</param>
        /// <param name="routeName">路由键</param>
        /// <param name="CurrentLanguage">当前语言</param>
        /// <returns></returns>
        Task<string> CysanoRouteUrlAsync(IUrlHelper helper, string routeName, string CurrentLanguage = null);

        /// <summary>
        /// 通用路由构造
        /// </summary>
        /// <param name="helper">URL构造工具</param>
        /// <param name="routeName">路由键</param>
        /// <param name="CurrentLanguage">当前语言</param>
        /// <returns></returns>
        string CysanoRouteUrl(IUrlHelper helper, string routeName, string CurrentLanguage = null);

        /// <summary>
        /// 通用路由构造
        /// </summary>
        /// <param name="helper">URL构造工具</param>
        /// <param name="routeName">路由键</param>
        /// <param name="CurrentLanguage">当前语言</param>
        /// <param name="values">路由参数</param>
        /// <returns></returns>
        Task<string> CysanoRouteUrlAsync( IUrlHelper helper, string routeName, string CurrentLanguage = null, object values = null);

        /// <summary>
        /// 通用路由构造
        /// </summary>
        /// <param name="helper">URL构造工具</param>
        /// <param name="routeName">路由键</param>
        /// <param name="CurrentLanguage">当前语言</param>
        /// <param name="values">路由参数</param>
        /// <returns></returns>
        string CysanoRouteUrl( IUrlHelper helper, string routeName, string CurrentLanguage = null, object values = null);
    }
}
