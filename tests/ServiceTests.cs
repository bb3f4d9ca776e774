/*
 * Exercises the running service end to end through the shared fixture. It covers stopping and
 * restarting the host, the root test texts, the rendered function pages and the detect page. It
 * also covers symmetric encoding and decoding, the error answers for missing parameters or a wrong
 * password, and the local-address check. Every HTTP test needs the service to be up, which is why
 * the one test that stops it starts it again before its last assertion.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvmeZa.Tests
{
    /// <summary>
    /// Joining the collection makes xUnit pass the single shared ServiceFixture into the
    /// constructor.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StoppedServiceAnswersNoMoreUntilStartedAgain()
        {
            // Stopping the shared host makes the next request fail with a WebException, and the
            // restart that follows keeps the later tests in the collection working.
            fixture.Service.Stop();
            Assert.Throws<System.Net.WebException>(() => ServiceFixture.Send("GET", ""));
            fixture.Service.Start();
            Assert.Equal("test...(GET)", ServiceFixture.Send("GET", ""));
        }

        [Fact]
        public void RootAnswersItsTestTexts()
        {
            Assert.Equal("test...(GET)", ServiceFixture.Send("GET", ""));
            Assert.Equal("test...(POST)", ServiceFixture.Send("POST", "", "{}"));
        }

        [Theory]
        [InlineData("getslot", "GetSlotInfo", "name=\"pkcs11\"")]
        [InlineData("gethandle", "GetHandleInfo", "name=\"keyUsage\"")]
        [InlineData("protect", "Protect", "name=\"pkcs11\"")]
        [InlineData("protectByCert", "WaitForInsert", "name=\"protectCode\"")]
        [InlineData("func", "SignDataByPfx", "parameters")]
        public void PagesRenderWithTheirFunction(string page, string func, string input)
        {
            string html = ServiceFixture.Send("GET", page + "/" + func);
            Assert.Contains("<h1>" + func + "</h1>", html);
            Assert.Contains("fetch(\"/" + func + "/\"", html);
            Assert.Contains(input, html);
            // A leftover @Model would mean the page template came back without its values filled
            // in.
            Assert.DoesNotContain("@Model", html);
        }

        [Fact]
        public void DetectPageSaysTheServiceIsThere()
        {
            Assert.Contains("service is running", ServiceFixture.Send("GET", "_BRAMERO/"));
        }

        /// <summary>
        /// AES gets a 16-character vector and the other algorithms get 8 characters, the sizes of
        /// their 16- and 8-byte blocks, and both values of envDataFormat are covered.
        /// </summary>
        [Theory]
        [InlineData("AES", 256, "2A0R8E7S3R3D6102", 0)]
        [InlineData("3DES", 192, "2A0R8E7S", 1)]
        [InlineData("DES", 64, "2A0R8E7S", 0)]
        [InlineData("RC2", 128, "2A0R8E7S", 1)]
        public void SymmetricEncodingRoundTrips(string algorithm, int keySize, string initialVectors, int format)
        {
            const string text = "A text to keep secret, long enough for several blocks.";
            JObject encoded = ServiceFixture.Post("SymmetricEncoding", new { funcName = "SymmetricEncoding", data = text, password = "secret", symmetricAlgorithm = algorithm, keySize, initialVectors, envDataFormat = format });
            Assert.Equal(Resource.Atx_DEFAULT, (string)encoded["code"]);
            Assert.NotEqual(text, (string)encoded["envEncodedData"]);

            // Decoding sends the encoded text back with the same password, algorithm, key size,
            // vector and format, and the round trip only holds if these all match.
            JObject decoded = ServiceFixture.Post("SymmetricDecoding", new { funcName = "SymmetricDecoding", envData = (string)encoded["envEncodedData"], password = "secret", symmetricAlgorithm = algorithm, keySize, initialVectors, envDataFormat = format });
            Assert.Equal(Resource.Atx_DEFAULT, (string)decoded["code"]);
            Assert.Equal(text, (string)decoded["envDecodedData"]);
        }

        [Theory]
        [InlineData("SymmetricEncoding", "{\"funcName\":\"SymmetricEncoding\",\"data\":\"x\",\"symmetricAlgorithm\":\"AES\"}", "password")]
        [InlineData("SymmetricEncoding", "{\"funcName\":\"SymmetricEncoding\",\"data\":\"x\",\"password\":\"p\"}", "symmetricAlgorithm")]
        [InlineData("SymmetricDecoding", "{\"funcName\":\"SymmetricDecoding\",\"password\":\"p\",\"symmetricAlgorithm\":\"AES\"}", "envData")]
        public void MissingParametersAnswerTheNullParameterError(string route, string body, string parameter)
        {
            // Each body is raw JSON that leaves out one required field, and the answer must echo
            // the route as funcName and name that field through the shared null-parameter message.
            JObject answer = JObject.Parse(ServiceFixture.Send("POST", route + "/", body));
            Assert.Equal(Resource.Atx_ERROR_INPUT_PARAMETER_NULL, (string)answer["code"]);
            Assert.Equal(route, (string)answer["funcName"]);
            Assert.Equal(MessageResource.GetNullStringErrorMessage(parameter), (string)answer["errorMessage"]);
        }

        [Fact]
        public void SymmetricDecodingWithAWrongPasswordAnswersAnError()
        {
            JObject encoded = ServiceFixture.Post("SymmetricEncoding", new { funcName = "SymmetricEncoding", data = "hello", password = "right", symmetricAlgorithm = "AES", envDataFormat = 1 });
            JObject decoded = ServiceFixture.Post("SymmetricDecoding", new { funcName = "SymmetricDecoding", envData = (string)encoded["envEncodedData"], password = "wrong", symmetricAlgorithm = "AES", envDataFormat = 1 });
            // A wrong password gives Resource.NancyCodeDefault as the code and no envDecodedData;
            // both requests leave key size and vector out.
            Assert.Equal(Resource.NancyCodeDefault, (string)decoded["code"]);
            Assert.Null(decoded["envDecodedData"]);
        }

        [Theory]
        [InlineData("127.0.0.1", true)]
        [InlineData("::1", true)]
        [InlineData("192.0.2.7", false)]
        public void OnlyThisMachineCounts(string address, bool local)
        {
            // Both loopback forms, IPv4 and IPv6, count as local, while an ordinary outside
            // address does not.
            Assert.Equal(local, BrameroUtility.isLocalAddress(address));
        }
    }
}
