/*
 * A base class for Razor views. It gives each view the request's working language and currency,
 * the active languages and currencies ordered by Id, a device id, and a localizer T. Language and
 * Currency are looked up through IWorkContext the first time, then cached in
 * HttpContext.Current.Items for the rest of the request. T uses the Id from Language to look up
 * each text through CysanoLocalizationHelper and falls back to the input text.
 */
using NewLife;
using Cysano.Localization;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.DependencyInjection;
using Cysano.Webs;
using System.Collections.Generic;
using System.Linq;
using LORDELIX.Entity;

namespace Cysano.NCube.MVC;

/// <summary>
/// PEK视图基类
/// </summary>
public abstract class CysanoRazorPage<TModel> : RazorPage<TModel>
{
    private Localizer _localizer;

    /// <summary>
    /// 工作语言
    /// </summary>
    public Language Language
    {
        get
        {
            // Caching in Items lets later views and partials in the same request reuse the value.
            // A null result is not cached, so it is looked up again on every read.
            var workingLanguage = HttpContext.Current.Items["WorkingLanguage"] as Language;
            if (workingLanguage == null)
            {
                // GetRequiredService throws when IWorkContext is not registered, so the following
                // ?. only guards a null returned from a registered factory.
                var _workContext = HttpContext.Current.RequestServices.GetRequiredService<IWorkContext>();
                workingLanguage = _workContext?.WorkingLanguage;
                if (workingLanguage != null)
                    HttpContext.Current.Items["WorkingLanguage"] = workingLanguage;
            }
            return workingLanguage;
        }
    }

    /// <summary>
    /// 语言列表
    /// </summary>
    public IEnumerable<Language> LanguageList
    {
        get
        {
            // Active languages are queried on every access; nothing is cached here.
            return Language.FindByStatus(true).OrderBy(x => x.Id);
        }
    }

    /// <summary>
    /// 工作币种
    /// </summary>
    public Currencies Currency
    {
        get
        {
            var workingCurrency = HttpContext.Current.Items["WorkingCurrency"] as Currencies;
            if (workingCurrency == null)
            {
                var _workContext = HttpContext.Current.RequestServices.GetRequiredService<IWorkContext>();
                workingCurrency = _workContext?.WorkingCurrency;
                if (workingCurrency != null)
                    HttpContext.Current.Items["WorkingCurrency"] = workingCurrency;
            }
            return workingCurrency;
        }
    }

    /// <summary>
    /// 币种列表
    /// </summary>
    public IEnumerable<Currencies> CurrencyList
    {
        get
        {
            return Currencies.GetAll().Where(e => e.Status == true).OrderBy(x => x.Id);
        }
    }

    /// <summary>
    /// DeviceID
    /// </summary>
    public string SId
    {
        get
        {
            return HttpContext.Current.FillDeviceId();
        }
    }

    protected CysanoRazorPage()
    {

    }

    /// <summary>
    /// 多语言
    /// </summary>
    public Localizer T
    {
        get
        {
            // The language Id is captured when the localizer is first built. Later reads of T on
            // the same page reuse that Id, and with no working language the Id is 0.
            var languageId = Language?.Id ?? 0;

            if (_localizer == null)
            {
                _localizer = (format, args) =>
                {
                    // For a key mapped to "Bonjour {0}", T("Hello {0}", "x") gives "Bonjour x".
                    // For a missing or blank key, the key itself is returned, with the arguments
                    // not applied.
                    var resFormat = GetLocalizedFormat(format, languageId);
                    if (resFormat.IsNullOrEmpty())
                        return new LocalizedString(format);

                    // string.Format throws FormatException when the resource references more
                    // placeholders than the arguments supplied.
                    return new LocalizedString((args == null || args.Length == 0) ? resFormat : string.Format(resFormat, args));
                };
            }
            return _localizer;
        }
    }

    private static string GetLocalizedFormat(string format, int languageId)
    {
        if (format.IsNullOrWhiteSpace())
            return string.Empty;
        return CysanoLocalizationHelper.GetResource(format, languageId);
    }


}



/// <summary>
/// PEK视图
/// </summary>
public abstract class CysanoRazorPage : CysanoRazorPage<dynamic>
{

}
