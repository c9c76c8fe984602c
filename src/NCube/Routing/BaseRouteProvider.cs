/*
 * Builds the language segment for routes in derived providers. It returns an empty string unless
 * the system is installed and SEO-friendly language URLs are enabled.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using NewLife.Configuration;
using NewLife.Web;
using Cysano.Configs;

using LORDELIX.Core.Domain.Localization;
using LORDELIX.Entity;

namespace Cysano.NCube.Routing;

/// <summary>
/// 路由提供程序基类
/// </summary>
public class BaseRouteProvider
{
    /// <summary>
    /// 获取语言路由模式
    /// </summary>
    protected string GetLanguageRoutePattern()
    {
        if (Config<CysanoSysSetting>.Current.IsInstalled)
        {
            var localizationSettings = Config<LocalizationSettings>.Current;
            if (localizationSettings.SeoFriendlyUrlsForLanguagesEnabled)
            {
                var seoCode = "en";
                // When no default language exists, the default value stays "en".
                var language = Language.FindByDefault();
                if (language != null)
                {
                    seoCode = language.UniqueSeoCode;
                }

                // The braces expand to, for example, "{language:length(2):alpha:lang=en}": a
                // two-letter alphabetic segment with a "lang" constraint and the default
                // language's SEO code as its default value.
                return $"{{{CysanoRoutingDefaults.RouteValue.Language}:length(2):alpha:{CysanoRoutingDefaults.LanguageParameterTransformer}={seoCode}}}";
            }

        }

        return string.Empty;

    }
}
