using System.Web.Http;

namespace Captura.Api
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Attribute routes are mapped before the convention route, so the controller's routes take
        /// precedence over api/{controller}/{id}.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Configuração e serviços da API da Web
            config.EnableCors();
            // Rotas da API da Web
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

        }
    }
}
