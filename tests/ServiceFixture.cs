/*
 * Hosts the service on a self-hosted Nancy host at Resource.Url for the tests, and gives them
 * helpers to call it over HTTP and check its JSON answers. xUnit creates one ServiceFixture for
 * the "service" collection. Its constructor starts the host and Dispose stops it, so every test
 * class in that collection talks to the same running service. Post turns a request object into
 * JSON and sends it, and Ok and Refused build on Post to assert the answer's code.
 */
using System;
using System.Net;
using System.Text;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvmeZa.Tests
{
    /// <summary>Starts the service as Program.cs joins it, once for every test class.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly BrameroService Service = new BrameroService(new NancyHost(new Uri(Resource.Url)));

        public ServiceFixture()
        {
            Service.Start();
        }

        public void Dispose()
        {
            Service.Stop();
        }

        public static string Send(string method, string path, string body = null)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return method == "GET" ? client.DownloadString(Resource.Url + path) : client.UploadString(Resource.Url + path, body);
        }

        /// <summary>The path of a file under tests/data.</summary>
        public static string Data(string name)
        {
            // The path is resolved against the test output folder, so data files must be copied
            // there to be found.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        public static string Base64(string name)
        {
            return Convert.ToBase64String(System.IO.File.ReadAllBytes(Data(name)));
        }

        public static JObject Post(string route, object request)
        {
            return JObject.Parse(Send("POST", route + "/", JObject.FromObject(request).ToString()));
        }

        /// <summary>Posts a request that must succeed.</summary>
        public static JObject Ok(string route, object request)
        {
            JObject answer = Post(route, request);
            Assert.True(Resource.Atx_DEFAULT == (string)answer["code"], answer.ToString());
            return answer;
        }

        /// <summary>Posts a request that must be refused with the message.</summary>
        public static void Refused(string route, object request, string message)
        {
            JObject answer = Post(route, request);
            Assert.NotEqual(Resource.Atx_DEFAULT, (string)answer["code"]);
            Assert.Contains(message, (string)answer["errorMessage"]);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
