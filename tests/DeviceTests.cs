/*
 * Checks the service's token, card reader and card routes against device folders that each test
 * builds on the fly. The Devices helper writes a fresh folder under the temp path and points
 * TELROVOATX_DEVICES at it, and the stub's Root reads that variable on each access. Calling
 * Devices again inside a test switches to a new folder, and earlier folders are not deleted.
 * Import puts a test PFX on the token of the TokenPKCS11.dll library, and later routes find that
 * key by PIN and by handle, which follows import order. The variable is process-wide, and xUnit
 * runs tests that share the "service" collection one at a time.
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
    /// <summary>The jobs done with tokens, card readers and cards, each on a device folder of its own.</summary>
    [Collection("service")]
    public class DeviceTests
    {
        private const string Library = "TokenPKCS11.dll";
        private const string Pin = "123456";
        /// <summary>
        /// Lines are key=value, as the stub's ReadCard expects. The cardID feeds ProtectByCardID
        /// and the atr is what the wait routes compare.
        /// </summary>
        private const string Card = "atr=3B7F96000080318065B0850300EF120FFE829000\ncardID=CARD0001\ncardType=CHT";

        /// <summary>Makes a device folder: each slot is "LIBRARY/SLOT" with its card file, or null for an empty slot.</summary>
        private static string Devices(params string[] slotsAndCards)
        {
            // Arguments come in pairs of folder and card text, so an odd count throws at i + 1.
            // For example, ("X.dll/0", Card, "X.dll/1", null) makes two slots, and only slot 0
            // holds a card.
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            for (int i = 0; i < slotsAndCards.Length; i += 2)
            {
                string slot = Directory.CreateDirectory(Path.Combine(root, slotsAndCards[i])).FullName;
                // A null card leaves the slot folder without a "card" file, and the stub's Cards()
                // skips such a slot.
                if (slotsAndCards[i + 1] != null) File.WriteAllText(Path.Combine(slot, "card"), slotsAndCards[i + 1]);
            }
            Environment.SetEnvironmentVariable("TELROVOATX_DEVICES", root);
            return root;
        }

        private static void Import(string user, string pincode = Pin)
        {
            // Each import uses the same id "01" and labels the key with the user's name.
            Ok("ImportPFXToToken", new { funcName = "ImportPFXToToken", pkcs11 = Library, pincode, pfx = Base64(user + ".pfx"), pfxPwd = user + "-pwd", label = user, id = "01" });
        }

        [Fact]
        public void LoadP11LoadsOnlyALibraryThatIsThere()
        {
            Devices(Library + "/0", Card);
            Ok("LoadP11", new { funcName = "LoadP11", pkcs11 = Library });
            // The stub fails a library folder that does not exist with the library error and its
            // message.
            Refused("LoadP11", new { funcName = "LoadP11", pkcs11 = "Missing.dll" }, "Cannot load the PKCS#11 library Missing.dll");
        }

        [Fact]
        public void GetSlotInfoListsTheSlotsWithACardAndSkipsLibrariesWithout()
        {
            // Slot 1 and Empty.dll's slot 0 have no card.
            Devices(Library + "/0", Card, Library + "/1", null, Library + "/2", Card, "Empty.dll/0", null);
            Import("alice");
            // Empty.dll has no card at all, so the answer lists only TokenPKCS11.dll. That library
            // shows its two slots with cards, 0 and 2.
            JToken slots = Ok("GetSlotInfo", new { funcName = "GetSlotInfo", pkcs11 = "Empty.dll," + Library })["slotsInfo"];
            JToken[] slotList = slots.Single()["slots"].ToArray();
            // alice went to slot 0, the first slot with a card, so slot 2's entry lists no
            // subjects.
            JToken slot = slotList[0];
            Assert.Equal(Library, (string)slots.Single()["pkcs11"]);
            Assert.Equal(2, slotList.Length);
            Assert.Empty(slotList[1]["subjects"]);
            Assert.StartsWith("(sign,encrypt)-", (string)slot["subjects"].Single());
            Assert.Contains("CN=alice", (string)slot["subjects"].Single());

            // When no listed library has a card, the answer must carry SlotMissedError as its
            // whole errorMessage.
            JObject none = Post("GetSlotInfo", new { funcName = "GetSlotInfo", pkcs11 = "Empty.dll" });
            Assert.Equal(Resource.SlotMissedError, (string)none["errorMessage"]);
        }

        [Fact]
        public void GetHandleInfoListsTheKeyPairs()
        {
            // The card sits only in slot 3, so slot 0 below has no card folder. That slot fails
            // with the stub's "No Smart Card is present" message.
            Devices(Library + "/3", Card);
            Import("alice");
            Import("bob");
            JToken handles = Ok("GetHandleInfo", new { funcName = "GetHandleInfo", pkcs11 = Library, slot = 3 })["handleInfo"];
            // Handles are numbered from 0 in import order, so handle 1 is bob.
            Assert.Equal(new[] { 0, 1 }, handles.Select(h => (int)h["handleNo"]));
            Assert.Contains("CN=bob", (string)handles[1]["subject"]);
            Refused("GetHandleInfo", new { funcName = "GetHandleInfo", pkcs11 = Library, slot = 0 }, "No Smart Card");
        }

        [Fact]
        public void GetCardIDAndGetCardTypeReadTheCard()
        {
            Devices(Library + "/0", Card);
            Assert.Equal("CARD0001", (string)Ok("GetCardID", new { funcName = "GetCardID", pkcs11 = Library, slot = 0 })["cardId"]);
            // Without naming a library, the type is read from the one card there is.
            Assert.Equal("CHT", (string)Ok("GetCardType", new { })["cardType"]);
        }

        [Fact]
        public void ImportPFXToTokenKeepsTheTokenPin()
        {
            Devices(Library + "/0", Card);
            Import("alice");
            // The first import set the token's PIN, so a second import with another PIN must be
            // refused.
            JObject answer = Post("ImportPFXToToken", new { funcName = "ImportPFXToToken", pkcs11 = Library, pincode = "000000", pfx = Base64("bob.pfx"), pfxPwd = "bob-pwd" });
            Assert.Contains("The PIN is wrong", (string)answer["errorMessage"]);
        }

        [Fact]
        public void GetCertFromTokenAnswersTheCertificatesForTheRightPin()
        {
            Devices(Library + "/0", Card);
            Import("alice");
            JToken certificate = Ok("GetCertFromToken", new { funcName = "GetCertFromToken", pkcs11 = Library, pincode = Pin, certFormat = 0 })["certificate"].Single();
            Assert.Equal(Base64("alice.cer"), (string)certificate["certificate"]);
            Refused("GetCertFromToken", new { funcName = "GetCertFromToken", pkcs11 = Library, pincode = "000000" }, "The PIN is wrong");
        }

        [Fact]
        public void GetCertFromTokenWithoutPincodeChoosesByTypeAndNumber()
        {
            Devices(Library + "/0", Card);
            Import("alice");
            Import("bob");
            // certNo counts from 0 in import order, so 1 picks bob. The call without certType
            // still reaches the certNo check and fails on number 2.
            JToken certificates = Ok("GetCertFromTokenWithoutPincode", new { funcName = "GetCertFromTokenWithoutPincode", pkcs11 = Library, certType = 1, certNo = 1 })["certificate"];
            Assert.Equal(Base64("bob.cer"), (string)certificates.Single()["certificate"]);
            Refused("GetCertFromTokenWithoutPincode", new { funcName = "GetCertFromTokenWithoutPincode", pkcs11 = Library, certNo = 2 }, "no certificate 2");
        }

        [Fact]
        public void SignDataSignsWithTheTokensKey()
        {
            Devices(Library + "/0", Card);
            Import("alice");
            Import("bob");
            // Handle 1 is bob's key, the second imported, so the signature must verify with
            // bob.cer's public key.
            JObject answer = Ok("SignData", new { funcName = "SignData", pkcs11 = Library, pincode = Pin, handle = 1, ticket = "ticket", hashAlg = "SHA256" });
            var key = (RSA)new X509Certificate2(Data("bob.cer")).PublicKey.Key;
            Assert.True(key.VerifyData(Encoding.UTF8.GetBytes("ticket"), Convert.FromBase64String((string)answer["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Refused("SignData", new { funcName = "SignData", pkcs11 = Library, pincode = "000000", ticket = "ticket" }, "The PIN is wrong");
        }

        [Fact]
        public void EncodeP7SignedDataAndAddP7SignedDataSignWithTheToken()
        {
            Devices(Library + "/0", Card);
            Import("alice");
            string p7 = (string)Ok("EncodeP7SignedData", new { funcName = "EncodeP7SignedData", pkcs11 = Library, pincode = Pin, ticket = "ticket" })["p7SignedData"];
            // Adding a PFX signer to a PKCS#7 made on the token gives two signer certificates.
            string both = (string)Ok("AddP7SignedDataByPfx", new { funcName = "AddP7SignedDataByPfx", pfxPath = Data("bob.pfx"), pfxPwd = "bob-pwd", oldP7 = p7 })["p7SignedData"];
            Assert.Equal(2, Ok("DecodeP7", new { funcName = "DecodeP7", p7 = both })["certificate"].Count());

            Import("bob");
            // The second signer now comes from the token itself, by handle 1, and the result must
            // still verify up to root.cer.
            string again = (string)Ok("AddP7SignedData", new { funcName = "AddP7SignedData", pkcs11 = Library, pincode = Pin, handle = 1, oldP7 = p7 })["p7SignedData"];
            Ok("VerifyP7", new { funcName = "VerifyP7", p7 = again, isVerifyCert = true, rootCert = Base64("root.cer") });
            Assert.Equal(2, Ok("DecodeP7", new { funcName = "DecodeP7", p7 = again })["certificate"].Count());
        }

        [Fact]
        public void DecodeByTokenOpensWhatWasEnvelopedForItsCertificate()
        {
            Devices(Library + "/0", Card);
            Import("alice");
            string data = Convert.ToBase64String(new byte[] { 1, 2, 3, 0 });
            string binary = (string)Ok("EncodeBinaryByCert", new { funcName = "EncodeBinaryByCert", data, certList = Base64("alice.cer") })["envEncodedData"];
            // The token holds only alice's key, and it opens envelopes made for alice.cer in both
            // binary and text form.
            Assert.Equal(data, (string)Ok("DecodeBinaryByToken", new { funcName = "DecodeBinaryByToken", pkcs11 = Library, pincode = Pin, envData = binary })["envDecodedData"]);

            string text = (string)Ok("EncodeTextByCert", new { funcName = "EncodeTextByCert", data = "中文", certList = Base64("alice.cer") })["envEncodedData"];
            Assert.Equal("中文", (string)Ok("DecodeTextByToken", new { funcName = "DecodeTextByToken", pkcs11 = Library, pincode = Pin, envData = text })["envDecodedData"]);

            string forBob = (string)Ok("EncodeBinaryByCert", new { funcName = "EncodeBinaryByCert", data, certList = Base64("bob.cer") })["envEncodedData"];
            // An envelope for bob finds no matching key on this token and is refused.
            Refused("DecodeBinaryByToken", new { funcName = "DecodeBinaryByToken", pkcs11 = Library, pincode = Pin, envData = forBob }, "not for a key of this token");
        }

        [Fact]
        public void DecodeFileByTokenWritesTheOpenedFile()
        {
            string root = Devices(Library + "/0", Card);
            Import("alice");
            string input = Path.Combine(root, "report.txt");
            File.WriteAllText(input, "file content");
            // This time the output path is given explicitly, with cmsDataType 1.
            Ok("EncodeFileByCert", new { funcName = "EncodeFileByCert", inputPath = input, outputPath = input + ".p7e", certPath = Data("alice.cer"), cmsDataType = 1 });
            // The input is deleted, so the final read can only pass if DecodeFileByToken wrote the
            // opened file back under the name without ".p7e".
            File.Delete(input);

            Refused("DecodeFileByToken", new { funcName = "DecodeFileByToken", pkcs11 = Library, pincode = "000000", inputPath = input + ".p7e" }, "The PIN is wrong");
            Ok("DecodeFileByToken", new { funcName = "DecodeFileByToken", pkcs11 = Library, pincode = Pin, inputPath = input + ".p7e" });
            Assert.Equal("file content", File.ReadAllText(input));
        }

        [Fact]
        public void ProtectByCardIDHashesTheOneCardsID()
        {
            Devices(Library + "/0", Card);
            JObject answer = Ok("ProtectByCardID", new { });
            // The expected code is the uppercase hex SHA-1 of the card ID's UTF-8 bytes.
            // BitConverter writes "AB-CD-…" and Replace drops the dashes.
            string expected = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("CARD0001"))).Replace("-", "");
            Assert.Equal(expected, (string)answer["protectCode"]);
            Assert.Equal("3B7F96000080318065B0850300EF120FFE829000", (string)answer["atr"]);

            // A second card in another library must make the route refuse with ProtectCountLimit,
            // so the route accepts exactly one card.
            Devices(Library + "/0", Card, "Other.dll/0", "atr=3B00\ncardID=CARD0002");
            Assert.Equal(Resource.ProtectCountLimit, (string)Post("ProtectByCardID", new { })["errorMessage"]);
            // A card with no cardID line gives NotSupportMessage.
            Devices(Library + "/0", "atr=3B00");
            Assert.Equal(Resource.NotSupportMessage, (string)Post("ProtectByCardID", new { })["errorMessage"]);
        }

        [Theory]
        [InlineData("3B7F96000080318065B0850300EF120FFE829000", false)]
        [InlineData("3B00", true)]
        public void WaitForRemoveSeesTheCardsThatAreThere(string atr, bool removed)
        {
            Devices(Library + "/0", Card);
            // The card's own atr means it is still inserted, so rv is false. An atr of no present
            // card answers true.
            Assert.Equal(removed, (bool)Ok("WaitForRemove", new { funcName = "WaitForRemove", atr })["rv"]);
        }

        [Fact]
        public void WaitForInsertByCardIDMatchesTheProtectCode()
        {
            Devices(Library + "/0", Card);
            string protectCode = (string)Ok("ProtectByCardID", new { })["protectCode"];
            string atr = "3B7F96000080318065B0850300EF120FFE829000";
            // The protect code made just before must match. A wrong code or an atr of no present
            // card answers false instead of a refusal.
            Assert.True((bool)Ok("WaitForInsertByCardID", new { funcName = "WaitForInsertByCardID", atr, protectCode })["rv"]);
            Assert.False((bool)Ok("WaitForInsertByCardID", new { funcName = "WaitForInsertByCardID", atr, protectCode = "0000" })["rv"]);
            Assert.False((bool)Ok("WaitForInsertByCardID", new { funcName = "WaitForInsertByCardID", atr = "3B00", protectCode })["rv"]);
        }

        [Fact]
        public void HCAGetCardInfoReadsHospitalAndPersonalCards()
        {
            Devices("HCAPKCS11.dll/0", "atr=3B01\nHCACardVersion=2\nHCACardType=0\nHCAHospitalName=General Hospital\nHCAHospitalID=0401180014");
            JObject hospital = JObject.Parse(Send("POST", "HCAGetCardInfo/", "{}"));
            Assert.Equal(Resource.Atx_DEFAULT, (string)hospital["code"]);
            Assert.Equal("General Hospital", (string)hospital["hospitalName"]);
            // A hospital card's answer must leave out the personal fields, and the personal card
            // below must leave out hospitalName.
            Assert.Null(hospital["personCHTName"]);

            // The card type keeps a trailing NUL, since the stub's Trim removes only white space,
            // and the card must still read as a personal card.
            Devices("HCAPKCS11.dll/0", "atr=3B01\nHCACardVersion=2\nHCACardType=1\u0000\nHCAPersonCHTName=王小明\nHCAPersonID=A123456789");
            JObject person = JObject.Parse(Send("POST", "HCAGetCardInfo/", "{}"));
            Assert.Equal("王小明", (string)person["personCHTName"]);
            Assert.Null(person["hospitalName"]);

            Devices(Library + "/0", Card);
            // A card of an ordinary token library is refused as not being an HCA card.
            Assert.Contains(Resource.NotHCACard, (string)JObject.Parse(Send("POST", "HCAGetCardInfo/", "{}"))["errorMessage"]);
        }

        [Fact]
        public void HealthIDCardInfoReadsTheHealthInsuranceCard()
        {
            // The card's HealthIDCardInfo fields are answered under plain names such as
            // serialNumber and name.
            Devices("NHI.dll/0", "atr=3B02\nHealthIDCardInfoSN=000012345678\nHealthIDCardInfoName=陳大文\nHealthIDCardInfoSEX=M");
            JObject card = JObject.Parse(Send("POST", "HealthIDCardInfo/", "{}"));
            Assert.Equal("000012345678", (string)card["serialNumber"]);
            Assert.Equal("陳大文", (string)card["name"]);

            Devices(Library + "/0", Card);
            Assert.Contains("not a health insurance card", (string)JObject.Parse(Send("POST", "HealthIDCardInfo/", "{}"))["errorMessage"]);
        }

        [Fact]
        public void ProtectAndWaitForInsertStopAtTheLicenceCheck()
        {
            Devices(Library + "/0", Card);
            Refused("Protect", new { funcName = "Protect", pkcs11 = Library }, "not licensed");
            Refused("WaitForInsert", new { funcName = "WaitForInsert", pkcs11 = Library, atr = "3B7F96000080318065B0850300EF120FFE829000", protectCode = "x" }, "not licensed");
            // With no card matching the atr, WaitForInsert answers false instead of the licence
            // refusal, so the presence check runs before the licence check.
            Assert.False((bool)Ok("WaitForInsert", new { funcName = "WaitForInsert", pkcs11 = Library, atr = "3B00" })["rv"]);
        }
    }
}
