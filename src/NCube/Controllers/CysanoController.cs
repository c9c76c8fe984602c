/*
 * Provides an MVC controller with two JSON endpoints, one for runtime information and one listing
 * the controller actions found in the injected endpoint data sources. Unhandled exceptions from
 * any action are caught after execution and returned through the same Json(0, null, ...) helper
 * the actions use.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using NewLife;
using NewLife.Cube;
using NewLife.Log;
using NewLife.Reflection;
using Microsoft.AspNetCore.Mvc.Controllers;
using System.ComponentModel;
using System.Reflection;
using System.Text;

namespace Cysano.NCube.Controllers;

public class CysanoController : CysanoControllerBaseX
{
    /// <summary>
    /// Snapshot of the injected endpoint sources, taken once in the constructor and read by Apis.
    /// </summary>
    private readonly IList<EndpointDataSource> _sources;
    public CysanoController(IEnumerable<EndpointDataSource> sources)
    {
        _sources = sources.ToList();
    }

    /// <summary>
    /// Computed once per process; appending "" turns the OSVersion object into its string form.
    /// </summary>
    private static readonly String _OS = Environment.OSVersion + "";

    /// <summary>执行完成后</summary>
    /// <param name="context"></param>
    public override void OnActionExecuted(ActionExecutedContext context)
    {
        // Only exceptions that no earlier filter has handled are turned into a JSON result. All
        // other cases go to the base behaviour.
        if (context.Exception is not null && !context.ExceptionHandled)
        {
            var ex = context.Exception.GetTrue();
            context.Result = Json(0, null, ex);

            // Marking the exception handled stops it from propagating, so the JSON result is what
            // the client receives.
            context.ExceptionHandled = true;

            if (XTrace.Debug) XTrace.WriteException(ex);
        }
        else
            base.OnActionExecuted(context);
    }

    /// <summary>获取系统版本信息</summary>
    /// <param name="state"></param>
    /// <returns></returns>
    public IActionResult Info(String state)
    {
        var asm = AssemblyX.Entry;
        var connection = HttpContext.Connection;
        var ip = connection.RemoteIpAddress;
        if (ip?.IsIPv4MappedToIPv6 == true) ip = ip.MapToIPv4();

        var user = HttpContext.GetUserHost();

        // Port is the server's local port, not the client's.
        var value = new
        {
            Name = asm?.Name,
            Title = asm?.Title,
            Version = asm?.FileVersion,
            CompileTime = asm?.Compile,
            OS = _OS,
            User = user,
            IP = ip?.ToString(),
            Port = connection.LocalPort,
            Now = DateTime.Now,
            State = state,
        };
        return Json(0, null, value);
    }

    /// <summary>获取接口列表</summary>
    /// <returns></returns>
    public ActionResult Apis()
    {
        var eds = new List<EndpointDataSource>();
        var apis = new List<String>();
        foreach (var sr in _sources)
        {
            // The same data source can appear more than once in the injected list. eds records the
            // ones already walked so each is enumerated once.
            if (!eds.Contains(sr))
            {
                eds.Add(sr);

                foreach (var endpoint in sr.Endpoints)
                {
                    var area = endpoint.Metadata.GetMetadata<AreaAttribute>();
                    var nodeDesc = endpoint.Metadata.GetMetadata<DisplayNameAttribute>();
                    var action = endpoint.Metadata.GetMetadata<ControllerActionDescriptor>();
                    var post = endpoint.Metadata.GetMetadata<HttpPostAttribute>();

                    // Only MVC controller actions carry a ControllerActionDescriptor, so other
                    // endpoints are skipped.
                    if (action != null)
                    {
                        var sb = new StringBuilder();
                        // The verb is POST only when HttpPostAttribute is present. Every other
                        // action is reported as GET.
                        sb.Append(post != null ? "POST " : "GET ");
                        sb.Append(action.ControllerName);
                        sb.Append("/");
                        sb.Append(action.ActionName);
                        sb.Append("(");
                        // Yields e.g. "GET Cysano/Info(String state)".
                        sb.Append(action.MethodInfo.GetParameters().Join(",", pi => pi.ParameterType.Name + " " + pi.Name));
                        sb.Append(")");

                        var v = sb.ToString();
                        // An action reachable through several endpoints yields the same text, so
                        // it is listed once, in order of first appearance.
                        if (!apis.Contains(v)) apis.Add(v);
                    }
                }
                
            }
        }

        return Json(apis);
    }
}
