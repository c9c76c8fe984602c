/*
 * Finds every IRouteProvider class through ITypeFinder, creates an instance of each, and lets them
 * register their routes, highest Priority first.
 */
using Microsoft.AspNetCore.Routing;
using System;
using System.Linq;
using Cysano.Infrastructure;

namespace Cysano.NCube.Routing;

/// <summary>
/// 路由发布者
/// </summary>
public class RoutePublisher : IRoutePublisher
{
    protected readonly ITypeFinder _typeFinder;

    public RoutePublisher(ITypeFinder typeFinder)
    {
        _typeFinder = typeFinder;
    }

    /// <summary>
    /// 注册路由
    /// </summary>
    /// <param name="endpointRouteBuilder">An object that can produce endpoints</param>
    public virtual void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // Activator.CreateInstance needs a public parameterless constructor and throws without
        // one. Providers are created again on each call, and providers with equal Priority keep
        // the type finder's order because OrderByDescending is stable.
        var routeProviders = _typeFinder.FindClassesOfType<IRouteProvider>(true)
            .Select(routeProvider => (IRouteProvider)Activator.CreateInstance(routeProvider))
            .OrderByDescending(routeProvider => routeProvider.Priority);

        foreach (var routeProvider in routeProviders)
            routeProvider.RegisterRoutes(endpointRouteBuilder);
    }
}
