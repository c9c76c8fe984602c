/*
 * Carries the HTTP context, route values and URL record of a generic route match to event
 * consumers. Only subclasses can replace the three values, while Handled is publicly settable so
 * consumers can flag it.
 */
namespace Cysano.NCube.Events
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using DH.Entity;


    public class GenericRoutingEvent
    {
        public GenericRoutingEvent(HttpContext httpContext, RouteValueDictionary values, UrlRecord urlRecord)
        {
            HttpContext = httpContext;
            RouteValues = values;
            UrlRecord = urlRecord;
        }
        public HttpContext HttpContext { get; protected set; }
        public RouteValueDictionary RouteValues { get; protected set; }
        public UrlRecord UrlRecord { get; protected set; }
        public bool Handled { get; set; }
    }
}
