/*
 * Calls the running service route by route for the work done with PFX files, certificates,
 * passwords and plain files. Each answer is checked against the certificates and keys in the test
 * data, or against a second route that undoes the first. Most tests chain routes: a signature from
 * one route feeds EncodeP7, an envelope from an encode route is opened by a decode route, and a
 * file split by SeparateP7v is merged back. Requests are anonymous objects, and Pfx adds the PFX
 * source and password that a route expects. The last theory posts raw JSON bodies and checks the
 * refusal code and message.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static EvmeZa.Tests.ServiceFixture;

namespace EvmeZa.Tests
{
    /// <summary>The jobs done by the component with PFX files, certificates, passwords and files.</summary>
    [Collection("service")]
    public class ComponentTests
    {
        /// <summary>
        /// The Chinese characters make every text route carry non-ASCII, multi-byte UTF-8 content,
        /// so a route that handles text only as single bytes shows up as a mismatch.
        /// </summary>
        private const string Ticket = "ticket 中文";

        /// <summary>
        /// Builds the request for a PFX route from the caller's fields. Fields the caller gives
        /// win, so a test can pass a wrong pfxPwd to get a refusal.
        /// </summary>
        private static object Pfx(string route, string user, object fields)
        {
            JObject request = JObject.FromObject(fields);
            request["funcName"] = route;
            // The test data's PFX passwords follow the user name, for example "alice-pwd" for
            // alice.pfx.
            if (request["pfxPwd"] == null) request["pfxPwd"] = user + "-pwd";
            // Routes whose names end in "Data" take the PFX bytes as Base64 under "pfx", and the
            // others take a file path under "pfxPath". For example, "SignDataByPfxData" gets
            // "pfx", while "AddP7SignedDataByPfx" ends in "Pfx" and gets "pfxPath".
            if (route.EndsWith("Data")) request["pfx"] = Base64(user + ".pfx");
            else request["pfxPath"] = Data(user + ".pfx");
            return request;
        }

        [Fact]
        public void GetVersionAnswersTheComponentVersion()
        {
            // Only the leading "major.minor" digits are pinned, so any later version suffix
            // passes.
            Assert.Matches(@"^\d+\.\d+", (string)Ok("GetVersion", new { })["version"]);
        }

        [Fact]
        public void DecodeCertificateAnswersItsFields()
        {
            // The expected values come from .NET's own reading of the same certificate file, so
            // serial number and thumbprint are compared in X509Certificate2's uppercase hex form.
            JObject info = Ok("DecodeCertificate", new { funcName = "DecodeCertificate", cert = Base64("alice.cer"), certFormat = 1 });
            var certificate = new X509Certificate2(Data("alice.cer"));
            Assert.Equal("alice", (string)info["commonName"]);
            Assert.Equal(certificate.SerialNumber, (string)info["serialNumber"]);
            Assert.Equal(certificate.Thumbprint, (string)info["fingerPrint"]);
            Assert.Contains("CN=Bramero Test Root", (string)info["issuer"]);
            Assert.Equal("A12345a", (string)info["citizenID"]);
            Assert.Equal("alice@example.test", (string)info["citizenEmail"]);
            // toDate is the expiry in UTC as yyyyMMddHHmmss, for example 20301231235959.
            Assert.Equal(certificate.NotAfter.ToUniversalTime().ToString("yyyyMMddHHmmss"), (string)info["toDate"]);
        }

        [Theory]
        [InlineData("GetCertFromPfx", 0)]
        [InlineData("GetCertFromPfxData", 1)]
        public void GetCertFromPfxAnswersTheCertificate(string route, int certFormat)
        {
            // Single() makes the test fail if the PFX answer lists more or fewer than one
            // certificate.
            JToken certificate = Ok(route, Pfx(route, "alice", new { certFormat }))["certificate"].Single();
            Assert.Equal(Base64("alice.cer"), (string)certificate["certificate"]);
            Assert.Equal("alice", (string)certificate["commonName"]);
            Refused(route, Pfx(route, "alice", new { certFormat, pfxPwd = "wrong" }), "wrong password");
        }

        [Theory]
        [InlineData("SignDataByPfx", "SHA1", 0)]
        [InlineData("SignDataByPfx", "SHA256", 1)]
        [InlineData("SignDataByPfxData", "SHA256", 0)]
        [InlineData("SignDataByPfxData", "SHA1", 1)]
        public void SignDataByPfxSignsWithTheSignersKey(string route, string hashAlg, int sigFormat)
        {
            JObject answer = Ok(route, Pfx(route, "bob", new { ticket = Ticket, hashAlg, sigFormat }));
            string signature = (string)answer["signature"];
            // With sigFormat 0 the signature comes as hex and is read two digits per byte, so
            // "0AFF" gives {0x0A, 0xFF}. Otherwise it is Base64.
            byte[] signatureBytes = sigFormat == 0 ? Enumerable.Range(0, signature.Length / 2).Select(i => Convert.ToByte(signature.Substring(2 * i, 2), 16)).ToArray() : Convert.FromBase64String(signature);
            Assert.Equal(Base64("bob.cer"), (string)answer["certificate"]);
            Assert.Equal("bob", (string)answer["Attributes"]["commonName"]);
            var key = (RSA)new X509Certificate2(Data("bob.cer")).PublicKey.Key;
            // The signature must verify over the UTF-8 bytes of the ticket with PKCS#1 v1.5
            // padding and the requested hash, using only the public key from bob.cer.
            Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(Ticket), signatureBytes, new HashAlgorithmName(hashAlg), RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void EncodeP7BuildsAPkcs7FromASignature()
        {
            JObject signed = Ok("SignDataByPfx", Pfx("SignDataByPfx", "alice", new { ticket = Ticket, hashAlg = "SHA256", sigFormat = 1 }));
            // EncodeP7 wraps a signature made elsewhere, here by SignDataByPfx, together with its
            // content and signer certificate.
            string p7 = (string)Ok("EncodeP7", new { funcName = "EncodeP7", content = Ticket, signature = signed["signature"], cert = signed["certificate"], p7Format = 1 })["p7SignedData"];
            Ok("VerifyP7", new { funcName = "VerifyP7", p7, p7Format = 1, isVerifyCert = true, rootCert = Base64("root.cer") });
            // Changing the content while keeping the signature must be refused, so EncodeP7 checks
            // the signature against the content instead of wrapping it blindly.
            Refused("EncodeP7", new { funcName = "EncodeP7", content = "another content", signature = signed["signature"], cert = signed["certificate"] }, "does not match");
        }

        [Theory]
        [InlineData("EncodeP7SignedDataByPfx", "AddP7SignedDataByPfxData")]
        [InlineData("EncodeP7SignedDataByPfxData", "AddP7SignedDataByPfx")]
        public void SignedPkcs7VerifiesDecodesAndTakesASecondSigner(string encodeRoute, string addRoute)
        {
            // Each data row pairs a path-based route with a data-based one, so both PFX input
            // styles are covered for encoding and for adding a signer.
            JObject encoded = Ok(encodeRoute, Pfx(encodeRoute, "alice", new { ticket = Ticket, hashAlg = "SHA256", p7Format = 0 }));
            string p7 = (string)encoded["p7SignedData"];
            Ok("VerifyP7", new { funcName = "VerifyP7", p7, p7Format = 0 });

            // The first PKCS#7 goes in as format 0 and the combined one is asked for as format 1,
            // which also converts between the two formats.
            string both = (string)Ok(addRoute, Pfx(addRoute, "bob", new { oldP7 = p7, oldP7Format = 0, newP7Format = 1 }))["p7SignedData"];
            JObject decoded = Ok("DecodeP7", new { funcName = "DecodeP7", p7 = both, p7Format = 1, codePage = 65001 });
            Assert.Equal(Ticket, (string)decoded["content"]);
            // Both sides are sorted, so the signers' certificates may come back in any order.
            Assert.Equal(new[] { Base64("alice.cer"), Base64("bob.cer") }.OrderBy(c => c), decoded["certificate"].Select(c => (string)c).OrderBy(c => c));
            Ok("VerifyP7", new { funcName = "VerifyP7", p7 = both, p7Format = 1, isVerifyCert = true, rootCert = Base64("root.cer") });

            // bob.cer is not an issuer of these signers, so verifying the chain against it must
            // fail even though the signatures themselves are sound.
            Refused("VerifyP7", new { funcName = "VerifyP7", p7 = both, p7Format = 1, isVerifyCert = true, rootCert = Base64("bob.cer") }, "not valid under the root");
            byte[] changed = Convert.FromBase64String(both);
            // Flips the first 't' byte, which may lie in the signed content or earlier in the
            // structure. Array.IndexOf gives -1 when there is none, and the next line would then
            // throw, so the encoded PKCS#7 must contain a 't'.
            int at = Array.IndexOf(changed, (byte)'t');
            changed[at] = (byte)'T';
            Refused("VerifyP7", new { funcName = "VerifyP7", p7 = Convert.ToBase64String(changed), p7Format = 1 }, "does not verify");
        }

        [Fact]
        public void DecodeP7AnswersTheContentInBase64OrInItsCodePage()
        {
            string p7 = (string)Ok("EncodeP7SignedDataByPfx", Pfx("EncodeP7SignedDataByPfx", "alice", new { ticket = Ticket, p7Format = 1 }))["p7SignedData"];
            // Without a codePage, DecodeP7 answers the content as Base64 of its raw bytes.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(Ticket)), (string)Ok("DecodeP7", new { funcName = "DecodeP7", p7 })["content"]);
            // With code page 28591 each content byte becomes one character, so the expected text
            // is the UTF-8 bytes of Ticket read as Latin-1. For example, "中" gives three
            // characters.
            Assert.Equal(Encoding.GetEncoding(28591).GetString(Encoding.UTF8.GetBytes(Ticket)), (string)Ok("DecodeP7", new { funcName = "DecodeP7", p7, codePage = 28591 })["content"]);
        }

        [Theory]
        [InlineData("DecodeBinaryByPfx", "bob")]
        [InlineData("DecodeBinaryByPfxData", "alice")]
        public void EncodeBinaryByCertOpensWithEachRecipientsPfx(string route, string user)
        {
            // The bytes 0 and 255 check that binary data goes through without being treated as
            // text.
            string data = Convert.ToBase64String(new byte[] { 0, 1, 2, 250, 255 });
            // certList is a comma-separated list of Base64 certificates, and each listed recipient
            // can open the envelope. The data rows open it as bob by path and as alice by PFX
            // data.
            string envData = (string)Ok("EncodeBinaryByCert", new { funcName = "EncodeBinaryByCert", data, certList = Base64("alice.cer") + "," + Base64("bob.cer") })["envEncodedData"];
            Assert.Equal(data, (string)Ok(route, Pfx(route, user, new { envData }))["envDecodedData"]);
        }

        [Theory]
        [InlineData("DecodeTextByPfx")]
        [InlineData("DecodeTextByPfxData")]
        public void EncodeTextByCertOpensOnlyForItsRecipient(string route)
        {
            string envData = (string)Ok("EncodeTextByCert", new { funcName = "EncodeTextByCert", data = Ticket, certList = Base64("alice.cer") })["envEncodedData"];
            Assert.Equal(Ticket, (string)Ok(route, Pfx(route, "alice", new { envData }))["envDecodedData"]);
            // The envelope was made only for alice, so bob's PFX must be refused.
            Refused(route, Pfx(route, "bob", new { envData }), "not for this certificate");
        }

        [Fact]
        public void EncodeTextByCertTakesACodePage()
        {
            string envData = (string)Ok("EncodeTextByCert", new { funcName = "EncodeTextByCert", data = "中文", certList = Base64("bob.cer"), codePage = 950 })["envEncodedData"];
            // Opening as binary answers the enveloped bytes as Base64, which shows that codePage
            // 950 chose the bytes stored, not just how they are shown.
            Assert.Equal("pKSk5Q==", (string)Ok("DecodeBinaryByPfx", Pfx("DecodeBinaryByPfx", "bob", new { envData }))["envDecodedData"]);
        }

        [Fact]
        public void EncodeFileByCertSeparatesAndMergesBack()
        {
            // A fresh folder named by a GUID keeps parallel or repeated runs apart. It is deleted
            // only at the end, so a failing assertion leaves it behind.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string input = Path.Combine(folder, "in.txt");
            File.WriteAllText(input, "file content");
            Ok("EncodeFileByCert", new { funcName = "EncodeFileByCert", inputPath = input, certPath = Data("alice.cer") });
            // EncodeFileByCert got no outputPath, and the test expects its output beside the input
            // with ".p7e" added.
            string p7v = input + ".p7e", p7k = Path.Combine(folder, "a.p7k"), enc = Path.Combine(folder, "a.enc");

            Ok("SeparateP7v", new { funcName = "SeparateP7v", p7vPath = p7v, p7kPath = p7k, encPath = enc });
            string merged = Path.Combine(folder, "merged.p7v");
            Ok("MergeP7kEnc", new { funcName = "MergeP7kEnc", p7kPath = p7k, encPath = enc, p7vPath = merged });
            // Splitting the merged file again and comparing both parts byte for byte shows that
            // separate and merge undo each other.
            Ok("SeparateP7v", new { funcName = "SeparateP7v", p7vPath = merged, p7kPath = p7k + "2", encPath = enc + "2" });
            Assert.Equal(File.ReadAllBytes(p7k), File.ReadAllBytes(p7k + "2"));
            Assert.Equal(File.ReadAllBytes(enc), File.ReadAllBytes(enc + "2"));

            // The merged file is also a complete envelope that the DecodeBinaryByPfx route opens.
            string envData = Convert.ToBase64String(File.ReadAllBytes(merged));
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(input)), (string)Ok("DecodeBinaryByPfx", Pfx("DecodeBinaryByPfx", "alice", new { envData }))["envDecodedData"]);
            // The merged p7v is passed as the p7k part, and it must be refused because it already
            // carries the encrypted content.
            Refused("MergeP7kEnc", new { funcName = "MergeP7kEnc", p7kPath = merged, encPath = enc, p7vPath = merged + "2" }, "holds encrypted content already");
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PasswordEnvelopesOpenWithTheirPassword()
        {
            string data = Convert.ToBase64String(new byte[] { 9, 8, 7, 0 });
            string binary = (string)Ok("EncodeBinaryByPwd", new { funcName = "EncodeBinaryByPwd", data, password = "pw" })["envEncodedData"];
            Assert.Equal(data, (string)Ok("DecodeBinaryByPwd", new { funcName = "DecodeBinaryByPwd", envData = binary, password = "pw" })["envDecodedData"]);

            // algorithm 1 is a value the route accepts, while 99 below must be refused as not
            // supported.
            string text = (string)Ok("EncodeTextByPwd", new { funcName = "EncodeTextByPwd", data = Ticket, password = "pw", algorithm = 1 })["envEncodedData"];
            Assert.Equal(Ticket, (string)Ok("DecodeTextByPwd", new { funcName = "DecodeTextByPwd", envData = text, password = "pw" })["envDecodedData"]);
            Refused("DecodeTextByPwd", new { funcName = "DecodeTextByPwd", envData = text, password = "wrong" }, "does not open");
            Refused("EncodeTextByPwd", new { funcName = "EncodeTextByPwd", data = Ticket, password = "pw", algorithm = 99 }, "not supported");
        }

        [Fact]
        public void FilesAreWrittenAndReadInTheirFormats()
        {
            string path = Path.GetTempFileName();
            Ok("WriteTextFile", new { funcName = "WriteTextFile", filePath = path, data = "中文", codePage = 950 });
            // fileFormat 0 answers the bytes on disk as hex, so the check shows that codePage 950
            // set the bytes written.
            Assert.Equal("A4A4A4E5", (string)Ok("ReadBinaryFile", new { funcName = "ReadBinaryFile", filePath = path, fileFormat = 0 })["fileContent"]);
            Assert.Equal("中文", (string)Ok("ReadTextFile", new { funcName = "ReadTextFile", filePath = path, codePage = 950 })["fileContent"]);

            Ok("WriteBinaryFile", new { funcName = "WriteBinaryFile", filePath = path, data = "AAEC/w==" });
            // Without fileFormat, ReadBinaryFile answers Base64, the same form WriteBinaryFile
            // took.
            Assert.Equal("AAEC/w==", (string)Ok("ReadBinaryFile", new { funcName = "ReadBinaryFile", filePath = path })["fileContent"]);
            File.Delete(path);
            // The file was just deleted, so reading it must be refused.
            Refused("ReadTextFile", new { funcName = "ReadTextFile", filePath = path }, "Cannot read");
        }

        [Fact]
        public void DigestDataHashesInItsFormat()
        {
            // algorithm 1 with the default format answers 64 hex digits, a 256-bit digest of
            // "abc".
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", (string)Ok("DigestData", new { funcName = "DigestData", data = "abc", algorithm = 1 })["hashValue"]);
            // Leaving the algorithm at its default, hashFormat 1 asks for Base64. The 28
            // characters hold a 160-bit digest.
            Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=", (string)Ok("DigestData", new { funcName = "DigestData", data = "abc", hashFormat = 1 })["hashValue"]);
        }

        [Fact]
        public void SymmetricEncodingRoundTripsAsTextInACodePage()
        {
            // The same password, algorithm, envDataFormat 3 and code page go to both calls, and
            // the round trip must give back Ticket with its Chinese characters intact.
            JObject encoded = Ok("SymmetricEncoding", new { funcName = "SymmetricEncoding", data = Ticket, password = "p", symmetricAlgorithm = "AES", envDataFormat = 3, codePage = 28591 });
            JObject decoded = Ok("SymmetricDecoding", new { funcName = "SymmetricDecoding", envData = encoded["envEncodedData"], password = "p", symmetricAlgorithm = "AES", envDataFormat = 3, codePage = 28591 });
            Assert.Equal(Ticket, (string)decoded["envDecodedData"]);
        }

        [Theory]
        [InlineData("SignDataByPfx", "{\"pfxPath\":\"x.pfx\",\"pfxPwd\":\"p\",\"ticket\":\"t\",\"hashAlg\":\"MD5\"}", Resource.NancyCodeDefault, Resource.NotSupportAlgorithm)]
        [InlineData("GetCertFromPfxData", "{\"pfx\":\"AA==\"}", Resource.Atx_ERROR_INPUT_PARAMETER_NULL, "pfxPwd")]
        [InlineData("AddP7SignedDataByPfx", "{\"pfxPath\":\"x.pfx\",\"pfxPwd\":\"p\"}", Resource.Atx_ERROR_INPUT_PARAMETER_NULL, "oldP7")]
        [InlineData("EncodeP7", "{\"content\":\"c\",\"signature\":\"AA==\"}", Resource.Atx_ERROR_INPUT_PARAMETER_NULL, "cert")]
        [InlineData("EncodeFileByCert", "{\"inputPath\":\"in.txt\"}", Resource.Atx_ERROR_INPUT_PARAMETER_NULL, "certPath")]
        [InlineData("VerifyP7", "{\"p7\":\"AAAA\"}", "1001", "Not a PKCS#7")]
        public void RoutesRefuseWhatTheyCannotTake(string route, string body, string code, string message)
        {
            // The bodies carry no funcName and go straight to the route's path. Each row expects
            // the missing or refused field's name, or a refusal text, in errorMessage along with
            // its code.
            JObject answer = JObject.Parse(Send("POST", route + "/", body));
            Assert.Equal(code, (string)answer["code"]);
            Assert.Contains(message, (string)answer["errorMessage"]);
        }
    }
}
