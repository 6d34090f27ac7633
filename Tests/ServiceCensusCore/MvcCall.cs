using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Async;
using System.Web.Routing;
using Microsoft.Owin;
using MqCenCore;
using Moq;

namespace ServiceCensusCore.Tests
{
    /// <summary>
    /// A request to a controller as MVC makes it: the controller's Execute with route data, the query
    /// string, a form or JSON body, the session token cookie and the request's user; what the action's
    /// result wrote, the status, the redirect and the cookies it set.
    /// </summary>
    internal class MvcCall
    {
        /// <summary>
        /// Mono's HttpCookie reads System.Web's configuration, which then becomes the process's: outside
        /// an ASP.NET host that has none of the tests' app settings (SqlServerProvider). The first cookie
        /// is made here and the tests' configuration put back.
        /// </summary>
        static MvcCall()
        {
            FieldInfo current = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object tests = current?.GetValue(null);
            new HttpCookie(SecurityToken.COOKIE_NAME);
            current?.SetValue(null, tests);
        }

        public int Status { get; private set; } = 200;
        public string Body { get; private set; }
        public string Location { get; private set; }
        public HttpCookieCollection Cookies { get; } = new HttpCookieCollection();

        public static MvcCall Run(IController controller, string action, string httpMethod = "GET", string query = "", string json = null,
            string token = null, IPrincipal user = null, string id = null)
        {
            MvcCall call = new MvcCall();
            NameValueCollection queryString = HttpUtility.ParseQueryString(query);
            NameValueCollection form = new NameValueCollection();
            Mock<UnvalidatedRequestValuesBase> unvalidated = new Mock<UnvalidatedRequestValuesBase>();
            unvalidated.Setup(u => u.QueryString).Returns(queryString);
            unvalidated.Setup(u => u.Form).Returns(form);
            Mock<HttpFileCollectionBase> files = new Mock<HttpFileCollectionBase>();
            files.Setup(f => f.AllKeys).Returns(new string[0]);
            HttpCookieCollection cookies = new HttpCookieCollection();
            if (token != null)
            {
                cookies.Add(new HttpCookie(SecurityToken.COOKIE_NAME, token));
            }

            Mock<HttpRequestBase> request = new Mock<HttpRequestBase>();
            request.Setup(r => r.HttpMethod).Returns(httpMethod);
            request.Setup(r => r.QueryString).Returns(queryString);
            request.Setup(r => r.Params).Returns(queryString);
            request.Setup(r => r[It.IsAny<string>()]).Returns<string>(name => queryString[name]);
            request.Setup(r => r.Url).Returns(new Uri("http://localhost/connect/" + action));
            request.Setup(r => r.ApplicationPath).Returns("/connect");
            request.Setup(r => r.Form).Returns(form);
            request.Setup(r => r.Unvalidated).Returns(unvalidated.Object);
            request.Setup(r => r.Files).Returns(files.Object);
            request.Setup(r => r.Cookies).Returns(cookies);
            request.Setup(r => r.Headers).Returns(new NameValueCollection());
            request.Setup(r => r.ServerVariables).Returns(new NameValueCollection());
            request.Setup(r => r.ContentType).Returns(json == null ? "" : "application/json");
            request.Setup(r => r.InputStream).Returns(new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")));

            StringBuilder output = new StringBuilder();
            Mock<HttpResponseBase> response = new Mock<HttpResponseBase>();
            response.SetupProperty(r => r.StatusCode, 200);
            response.SetupProperty(r => r.ContentType);
            response.Setup(r => r.Cache).Returns(new Mock<HttpCachePolicyBase>().Object);
            response.Setup(r => r.Write(It.IsAny<string>())).Callback<string>(s => output.Append(s));
            response.Setup(r => r.Cookies).Returns(call.Cookies);
            response.Setup(r => r.Redirect(It.IsAny<string>(), It.IsAny<bool>())).Callback<string, bool>((url, end) => call.Location = url);

            Mock<HttpContextBase> context = new Mock<HttpContextBase>();
            context.Setup(c => c.Request).Returns(request.Object);
            context.Setup(c => c.Response).Returns(response.Object);
            context.Setup(c => c.Items).Returns(new Hashtable());
            context.Setup(c => c.User).Returns(user ?? new GenericPrincipal(new GenericIdentity(""), new string[0]));

            RouteData routeData = new RouteData();
            routeData.Values["controller"] = controller.GetType().Name.Replace("Controller", "");
            routeData.Values["action"] = action;
            if (id != null)
            {
                routeData.Values["id"] = id;
            }
            // The request's OWIN context, as the Owin stand-in's module gives each request.
            Activator.CreateInstance(typeof(OwinContext), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { context.Object, new OwinMiddleware[0] }, null);
            RequestContext requestContext = new RequestContext(context.Object, routeData);
            request.Setup(r => r.RequestContext).Returns(requestContext);

            // As MVC's handler runs a controller: asynchronously, so that Task actions run too.
            IAsyncController asyncController = (IAsyncController)controller;
            asyncController.EndExecute(asyncController.BeginExecute(requestContext, null, null));
            call.Status = response.Object.StatusCode;
            call.Body = output.ToString();
            return call;
        }
    }
}
