using System.Web.Http;

namespace ServiceCensusCore
{
    /// <summary>
    /// The Web API routes: the controllers' attribute routes and api/{controller}/{id}.
    /// </summary>
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{id}", new { id = RouteParameter.Optional });
        }
    }
}
