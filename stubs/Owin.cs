// Stand-in for Owin, Microsoft.Owin, Microsoft.Owin.Cors, Microsoft.AspNet.WebApi.Owin and
// Microsoft.Owin.Host.SystemWeb (none served here): the app is a chain of Web API message handlers.
using Microsoft.Owin.Cors;
using Owin;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Owin's IAppBuilder.Use takes any middleware object plus arguments; this stub accepts
        /// only message handlers.
        /// </summary>
        IAppBuilder Use(HttpMessageHandler handler);
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration config) => app.Use(new HttpServer(config));
    }
}

namespace Microsoft.Owin.Builder
{
    public class AppBuilder : IAppBuilder
    {
        private readonly List<HttpMessageHandler> handlers = new List<HttpMessageHandler>();

        public IAppBuilder Use(HttpMessageHandler handler)
        {
            handlers.Add(handler);
            return this;
        }

        /// <summary>
        /// Unlike Microsoft.Owin's Build, which takes the wanted app type, this returns an invoker
        /// ending in the last handler added.
        /// </summary>
        public HttpMessageInvoker Build() => new HttpMessageInvoker(HttpClientFactory.CreatePipeline(
            handlers.Last(), handlers.Take(handlers.Count - 1).Cast<DelegatingHandler>()));
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static readonly CorsOptions AllowAll = new CorsOptions();
    }

    public static class CorsExtensions
    {
        /// <summary>
        /// The options are ignored in this stub, while Microsoft.Owin.Cors applies the policy they
        /// carry.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) => app.Use(new CorsHandler());
    }

    internal class CorsHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!request.Headers.Contains("Origin"))
                return await base.SendAsync(request, cancellationToken);
            HttpResponseMessage response;
            if (request.Method == HttpMethod.Options && request.Headers.TryGetValues("Access-Control-Request-Method", out var methods))
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Headers.Add("Access-Control-Allow-Methods", methods);
                response.Headers.Add("Access-Control-Allow-Headers",
                    request.Headers.TryGetValues("Access-Control-Request-Headers", out var headers) ? headers : new[] { "*" });
            }
            else
                response = await base.SendAsync(request, cancellationToken);
            if (!response.Headers.Contains("Access-Control-Allow-Origin"))
                response.Headers.Add("Access-Control-Allow-Origin", "*");
            return response;
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    // Builds the app of the owin:AppStartup class when ASP.NET starts, and serves each request through it.
    public class OwinHttpModule : IHttpModule
    {
        private static readonly Lazy<HttpMessageInvoker> app = new Lazy<HttpMessageInvoker>(() =>
        {
            var name = ConfigurationManager.AppSettings["owin:AppStartup"];
            // Only the owin:AppStartup setting is read here; Microsoft.Owin also finds the class
            // through the OwinStartup attribute.
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);
            var builder = new Builder.AppBuilder();
            type.GetMethod("Configuration").Invoke(Activator.CreateInstance(type), new object[] { builder });
            return builder.Build();
        });

        public void Init(HttpApplication context)
        {
            var serve = new EventHandlerTaskAsyncHelper(ServeAsync);
            context.AddOnBeginRequestAsync(serve.BeginEventHandler, serve.EndEventHandler);
        }

        private static async Task ServeAsync(object sender, EventArgs e)
        {
            var context = ((HttpApplication)sender).Context;
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
            {
                Content = new StreamContent(context.Request.InputStream)
            };
            foreach (string name in context.Request.Headers)
            {
                var values = context.Request.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                    request.Content.Headers.TryAddWithoutValidation(name, values);
            }
            using (var response = await app.Value.SendAsync(request, CancellationToken.None))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers))
                    foreach (var value in header.Value)
                        context.Response.AppendHeader(header.Key, value);
                if (response.Content != null)
                    await response.Content.CopyToAsync(context.Response.OutputStream);
            }
            context.ApplicationInstance.CompleteRequest();
        }

        public void Dispose() { }
    }
}
