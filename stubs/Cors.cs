// Stand-in for Microsoft.AspNet.WebApi.Cors (not served here): once config.EnableCors() is called,
// an action marked [EnableCors] answers a request that carries Origin with Access-Control-Allow-Origin.
using System.Linq;
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    public class EnableCorsAttribute : ActionFilterAttribute
    {
        private readonly string origins;

        /// <summary>
        /// This stub ignores headers and methods and answers no preflight request, unlike Web API
        /// CORS, which applies both.
        /// </summary>
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins;
        }

        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            if (context.Response != null && context.ActionContext.ControllerContext.Configuration.Properties.ContainsKey(typeof(EnableCorsAttribute))
                && context.Request.Headers.TryGetValues("Origin", out var values) && (origins == "*" || origins == values.First()))
                context.Response.Headers.Add("Access-Control-Allow-Origin", origins);
        }
    }
}

namespace System.Web.Http
{
    using System.Web.Http.Cors;

    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration config)
        {
            config.Properties[typeof(EnableCorsAttribute)] = true;
        }
    }
}
