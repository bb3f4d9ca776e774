// Stand-in for Nancy.Hosting.Self (see NancyModule.cs): serves the program's NancyModule classes
// on one base address through System.Net.HttpListener.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Nancy.Hosting.Self
{
    public class NancyHost
    {
        private readonly Uri baseUri;
        private HttpListener listener;
        private Type[] moduleTypes;

        public NancyHost(Uri baseUri)
        {
            this.baseUri = baseUri;
        }

        public void Start()
        {
            moduleTypes = ModuleTypes();
            listener = new HttpListener();
            listener.Prefixes.Add(baseUri.ToString());
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start(listener);
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
        }

        private void Listen(object state)
        {
            var current = (HttpListener)state;
            while (current.IsListening)
            {
                HttpListenerContext context;
                try { context = current.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath.Substring(baseUri.AbsolutePath.TrimEnd('/').Length);
                var request = new Request { Body = context.Request.InputStream, UserHostAddress = context.Request.RemoteEndPoint.Address.ToString() };
                object answer = null;
                bool found = false;
                // A new module for each request, as Nancy makes them.
                foreach (var type in moduleTypes)
                {
                    var module = (NancyModule)Activator.CreateInstance(type);
                    // Here the first module, in assembly load order, that answers the method and
                    // path wins; Nancy instead resolves a route across all modules and picks the
                    // best match.
                    if (found = module.TryAnswer(context.Request.HttpMethod, path, request, out answer)) break;
                }
                // An unmatched path gets 404 with an empty body here, whereas Nancy's default
                // status handling sends an HTML error page.
                response.StatusCode = found ? 200 : 404;
                Write(response, found ? Convert.ToString(answer) : "");
            }
            catch (Exception ex)
            {
                try
                {
                    response.StatusCode = 500;
                    Write(response, ex.ToString());
                }
                catch (Exception) { response.Abort(); }
            }
        }

        private static void Write(HttpListenerResponse response, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static Type[] ModuleTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract)
                .ToArray();
        }
    }
}
