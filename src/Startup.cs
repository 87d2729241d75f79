/*
 * OWIN entry point that registers routes on a fresh Web API configuration and places allow-all
 * CORS middleware ahead of Web API.
 */
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Owin;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

namespace Captura.Api
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);

            app.UseCors(CorsOptions.AllowAll);

            app.UseWebApi(config);
        }
    }
}
