// Stand-in for the Nancy web framework (not served by the package registry here), written from
// this program's calls only: a module holds a Before hook and GET/POST routes whose "{name}"
// segments reach the route as dynamic parameters; views are HTML files beside the program.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Text.RegularExpressions;

namespace Nancy
{
    public class NancyContext
    {
        public Request Request { get; set; }
    }

    public class Request
    {
        public Stream Body { get; set; }
        public string UserHostAddress { get; set; }
    }

    public class RouteBuilder
    {
        internal readonly List<KeyValuePair<string, Func<dynamic, object>>> Routes = new List<KeyValuePair<string, Func<dynamic, object>>>();

        public Func<dynamic, object> this[string path]
        {
            set { Routes.Add(new KeyValuePair<string, Func<dynamic, object>>(path, value)); }
        }
    }

    /// <summary>Renders Views/NAME beside the program, with each @Model.member filled in.</summary>
    public class ViewRenderer
    {
        public string this[string name] => this[name, null];

        public string this[string name, object model]
        {
            get
            {
                string html = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Views", name));
                // This stub only replaces @Model.member with the member's value, HTML-encoded,
                // while Nancy's view engines also handle other markup such as loops and
                // conditionals.
                return Regex.Replace(html, @"@Model\.(\w+)", m =>
                {
                    if (model == null) return "";
                    var type = model.GetType();
                    object value = type.GetProperty(m.Groups[1].Value)?.GetValue(model) ?? type.GetField(m.Groups[1].Value)?.GetValue(model);
                    return System.Net.WebUtility.HtmlEncode(Convert.ToString(value));
                });
            }
        }
    }

    public abstract class NancyModule
    {
        public Func<NancyContext, object> Before;
        public RouteBuilder Get { get; } = new RouteBuilder();
        public RouteBuilder Post { get; } = new RouteBuilder();
        public ViewRenderer View { get; } = new ViewRenderer();
        public Request Request { get; private set; }

        /// <summary>Answers one request: the Before hook first, then the first route whose template fits.</summary>
        internal bool TryAnswer(string method, string path, Request request, out object answer)
        {
            Request = request;
            answer = null;
            var routes = method == "GET" ? Get.Routes : method == "POST" ? Post.Routes : new List<KeyValuePair<string, Func<dynamic, object>>>();
            // Here the first added route whose template fits wins, whereas Nancy scores every
            // matching route and takes the most specific one.
            foreach (var route in routes)
            {
                IDictionary<string, object> parameters = new ExpandoObject();
                if (!Match(route.Key, path, parameters)) continue;
                if (Before != null) answer = Before(new NancyContext { Request = request });
                if (answer == null) answer = route.Value(parameters);
                return true;
            }
            return false;
        }

        private static bool Match(string template, string path, IDictionary<string, object> parameters)
        {
            string[] expected = template.Trim('/').Split('/');
            string[] actual = path.Trim('/').Split('/');
            if (expected.Length != actual.Length) return false;
            for (int i = 0; i < expected.Length; i++)
            {
                if (expected[i].StartsWith("{") && expected[i].EndsWith("}") && actual[i].Length > 0)
                    parameters[expected[i].Trim('{', '}')] = Uri.UnescapeDataString(actual[i]);
                else if (!string.Equals(expected[i], actual[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
    }
}
