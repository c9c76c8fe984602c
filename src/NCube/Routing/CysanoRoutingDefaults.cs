using System;

namespace Cysano.NCube.Routing;

/// <summary>
/// Names shared by route templates and route value lookups; changing one breaks both links and
/// matching.
/// </summary>
public class CysanoRoutingDefaults
{
    public static class RouteValue
    {
        /// <summary>
        /// 操作名的路由名称
        /// </summary>
        public static string Action => "action";
        /// <summary>
        /// 语言标识
        /// </summary>
        public static string Language => "language";
        /// <summary>
        /// URL后缀路由
        /// </summary>
        public static string UrlSuffix => "urlsuffix";
        /// <summary>
        /// 搜索引擎优化URL友好页面名称
        /// </summary>
        public static string SeName => "SeName";
        /// <summary>
        /// 统一见名称
        /// </summary>
        public static string CatalogSeName => "CatalogSeName";


    }


    /// <summary>
    /// 语言路由参数转换器为语言代码
    /// </summary>
    public static string LanguageParameterTransformer => "lang";

    /// <summary>
    /// 后缀路由参数转换器用于链接生成过程中的传出变量
    /// </summary>
    public static string SuffixParameterTransformer => "suffix";

}
