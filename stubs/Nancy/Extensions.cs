// Stand-in for Nancy.Extensions (see NancyModule.cs): the request helpers this program calls.
using System.IO;
using System.Net;
using System.Text;

namespace Nancy.Extensions
{
    public static class RequestExtensions
    {
        public static string AsString(this Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                return reader.ReadToEnd();
        }

        public static bool IsLocal(this Request request)
        {
            IPAddress address;
            return IPAddress.TryParse(request.UserHostAddress, out address) && IPAddress.IsLoopback(address);
        }
    }
}
