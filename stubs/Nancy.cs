// Stand-in for Nancy: modules, views, binding and a self host over HttpListener.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using HandlebarsDotNet;
using Nancy.Responses;

namespace Nancy
{
    public enum HttpStatusCode
    {
        /// <summary>
        /// Only NotFound exists here, unlike Nancy's HttpStatusCode, which names the standard HTTP
        /// status codes.
        /// </summary>
        NotFound = 404
    }

    public class Response
    {
        public int StatusCode = 200;
        public string ContentType = "text/html";
        public string Location;
        public string Body = "";

        public static Response AsJson(object model)
        {
            return new Response { ContentType = "application/json", Body = JsonSerializer.Serialize(model) };
        }

        public static Response AsRedirect(string location, RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther)
        {
            return new Response { StatusCode = (int) type, Location = location };
        }
    }

    public class ViewRenderer
    {
        public Response this[string name, object model]
        {
            get
            {
                // Reads Views/<name>.html beside the program and renders it with Handlebars,
                // unlike Nancy, which finds views through its view location conventions and
                // registered view engines.
                var template = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Views", name + ".html"));
                return new Response { Body = Handlebars.Compile(template)(model) };
            }
        }
    }

    public class NancyModule
    {
        public readonly string ModulePath;
        public readonly Dictionary<string, Func<dynamic, dynamic>> Get = new Dictionary<string, Func<dynamic, dynamic>>();
        public readonly Dictionary<string, Func<dynamic, dynamic>> Post = new Dictionary<string, Func<dynamic, dynamic>>();
        public readonly ViewRenderer View = new ViewRenderer();
        /// <summary>
        /// This is a raw HttpListenerRequest, where Nancy's module exposes Nancy's own Request
        /// type.
        /// </summary>
        public HttpListenerRequest Request;

        public NancyModule(string modulePath = "")
        {
            ModulePath = modulePath;
        }
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse
    {
        public enum RedirectType
        {
            SeeOther = 303
        }
    }
}

namespace Nancy.Extensions
{
    public static class RequestExtensions
    {
        public static bool IsAjaxRequest(this HttpListenerRequest request)
        {
            return request.Headers["X-Requested-With"] == "XMLHttpRequest";
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        // Form fields set the properties of the same name.
        public static T Bind<T>(this NancyModule module) where T : new()
        {
            var item = new T();
            // Reads only a form-encoded request body, unlike Nancy's default binder, which also
            // draws on the query string, route parameters and body deserializers such as JSON.
            var form = HttpUtility.ParseQueryString(new StreamReader(module.Request.InputStream).ReadToEnd());
            foreach (var property in typeof(T).GetProperties())
            {
                if (form[property.Name] != null)
                    property.SetValue(item, Convert.ChangeType(form[property.Name], property.PropertyType), null);
            }
            return item;
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class NancyHost
    {
        private readonly HttpListener _listener = new HttpListener();

        public NancyHost(Uri baseUri)
        {
            _listener.Prefixes.Add(baseUri.ToString());
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    Response response;
                    try
                    {
                        response = Dispatch(context.Request);
                    }
                    catch (Exception)
                    {
                        response = new Response { StatusCode = 500 };
                    }
                    context.Response.StatusCode = response.StatusCode;
                    context.Response.ContentType = response.ContentType;
                    context.Response.RedirectLocation = response.Location;
                    var body = Encoding.UTF8.GetBytes(response.Body);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                    // Stopped, or the client went away.
                }
            }
        }

        // Makes the program's modules in turn and runs the first route that the method and path match.
        private static Response Dispatch(HttpListenerRequest request)
        {
            // Runs the first matching route it finds, unlike Nancy, which scores the candidate
            // routes and picks the best match.
            foreach (var type in typeof(NancyModule).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(NancyModule))))
            {
                var module = (NancyModule) Activator.CreateInstance(type);
                module.Request = request;
                foreach (var route in request.HttpMethod == "POST" ? module.Post : module.Get)
                {
                    var parameters = Match(module.ModulePath + route.Key, request.Url.AbsolutePath);
                    if (parameters == null)
                        continue;
                    var result = route.Value(parameters);
                    return result is HttpStatusCode ? new Response { StatusCode = (int) result } : result;
                }
            }
            return new Response { StatusCode = 404 };
        }

        // The {name} parts of the path, as int where they are one; null where the path doesn't match.
        private static ExpandoObject Match(string pattern, string path)
        {
            var patternParts = pattern.Trim('/').Split('/');
            var pathParts = path.Trim('/').Split('/');
            if (patternParts.Length != pathParts.Length)
                return null;
            var parameters = new ExpandoObject();
            int number;
            for (var i = 0; i < patternParts.Length; i++)
            {
                if (patternParts[i].StartsWith("{"))
                    ((IDictionary<string, object>) parameters)[patternParts[i].Trim('{', '}')] = int.TryParse(pathParts[i], out number) ? (object) number : Uri.UnescapeDataString(pathParts[i]);
                else if (!patternParts[i].Equals(pathParts[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return parameters;
        }
    }
}
