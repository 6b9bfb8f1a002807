/*
 * Maps the Web API's routes from attributes on controller actions.
 */
using System.Web.Http;

namespace JALNERO.mSDKApi
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
