using Cysano.NCube.Controllers;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Routing;

namespace Cysano.NCube.Tests;

public class ProbeController(IEnumerable<EndpointDataSource> sources) : CysanoController(sources)
{
    /// <summary>
    /// Throws on purpose, so that tests can observe how the module handles unhandled exceptions.
    /// </summary>
    public IActionResult Fail() => throw new InvalidOperationException("boom");

    [Authorize(AuthenticationSchemes = "Basic")]
    public String Basic() => User.Identity!.Name!;

    [Authorize(AuthenticationSchemes = CookieAuthenticationDefaults.AuthenticationScheme)]
    public String Cookie() => "in";
}

/// <summary>
/// Applies the convention to this controller only, not to every controller in the host.
/// </summary>
[JwtConvention]
public class JwtProbeController : Controller
{
    public String Hello() => "hello";
}

/// <summary>Applies the module's convention to the one controller it marks.</summary>
public sealed class JwtConventionAttribute : Attribute, IControllerModelConvention
{
    public void Apply(ControllerModel controller) => new AuthorizeControllerModelConvention().Apply(controller);
}
