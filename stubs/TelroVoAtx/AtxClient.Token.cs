// Stand-in for the COM component TelroVoAtx (not on this machine): AtxClient's tokens, card
// readers and cards, kept as files (see Devices.cs); the crypto is done for real with the token's key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace TelroVoAtx
{
    public partial class AtxClient
    {
        private const string LicenseError = "3001";

        private Card readCard;
        private object[] cardAtrs = new object[0];

        /// <summary>The slot to use; -1 takes the first slot with a card.</summary>
        public int tokenSlot { get; set; } = -1;

        /// <summary>The key pair to use, by its place among the slot's keys.</summary>
        public int tokenHandle { get; set; } = 0;

        public int cardAtrsLength => cardAtrs.Length;

        /// <summary>Releases what the client holds.</summary>
        public void Finalize()
        {
            readCard = null;
            contentBytes = new byte[0];
        }

        public bool LoadP11(string p11) => Run(() => Devices.Library(p11));

        /// <summary>For each slot with a card, the Base64 certificates it holds, comma-separated.</summary>
        public bool ServiceGetSlotInfo(string p11) => Run(() =>
        {
            List<Card> cards = Devices.Cards(Devices.Library(p11));
            if (cards.Count == 0) throw new AtxException(Devices.CardError, "No Smart Card is present for " + p11 + ".");
            certificates = cards.Select(c => (object)string.Join(",", Pairs(c).Select(p => Convert.ToBase64String(File.ReadAllBytes(p + ".cer"))))).ToArray();
        });

        /// <summary>The certificates of the slot's key pairs whose key usage meets keyUsage (0: all), in DER.</summary>
        public bool ServiceGetHandleInfo(string p11, int keyUsage) => Run(() =>
            certificates = Pairs(Devices.SlotCard(p11, tokenSlot)).Select(ReadCertificate).Where(c => Uses(c, keyUsage))
                .Select(c => (object)Binary.ToObjects(c.GetEncoded())).ToArray());

        public bool ServiceGetCertFromToken(string p11, string pincode, int certType, int certNo, int certFormat) => Run(() =>
        {
            Card card = Devices.SlotCard(p11, tokenSlot);
            Login(card, pincode);
            ListTokenCertificates(card, certType, certNo, certFormat);
        });

        public bool ServiceGetCertFromTokenWithoutPincode(string p11, int certType, int certNo, int certFormat) => Run(() =>
            ListTokenCertificates(Devices.SlotCard(p11, tokenSlot), certType, certNo, certFormat));

        public bool ServiceSignData(string p11, string ticket, string pincode, int sigFormat) => Run(() =>
            SignData(TokenKey(p11, pincode), ticket, sigFormat));

        public bool ServiceEncodeP7SignedData(string p11, string ticket, string pincode, int p7Format) => Run(() =>
            EncodeP7SignedData(TokenKey(p11, pincode), ticket, p7Format));

        public bool ServiceAddP7SignedData(string p11, string pincode, string oldP7, int oldP7Format, int newP7Format) => Run(() =>
            AddP7SignedData(TokenKey(p11, pincode), oldP7, oldP7Format, newP7Format));

        public bool ServiceDecodeByToken(string p11, string pincode, string envData, int envFormat) => Run(() =>
            DecodeByToken(p11, pincode, Binary.Decode(envData, envFormat, codePageValue)));

        /// <summary>Opens an enveloped file (DER or Base64); an empty outputPath writes beside it without its extension.</summary>
        public bool ServiceDecodeFileByToken(string p11, string inputPath, string outputPath, string pincode) => Run(() =>
        {
            byte[] envelope = ReadAll(inputPath);
            if (envelope.Length > 0 && envelope[0] != 0x30)
                envelope = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(envelope));
            DecodeByToken(p11, pincode, envelope);
            Write(outputPath == "" ? Path.ChangeExtension(inputPath, null) : outputPath, Binary.ToBytes(envDecodedBinData, 0));
        });

        /// <summary>Writes a PFX's key, encrypted with the token PIN, and its certificate into the slot, named LABEL-ID.</summary>
        public bool ServiceImportPFXDataToToken(string p11, string pincode, string pfx, string pfxPwd, string label, string id) => Run(() =>
        {
            Card card = Devices.SlotCard(p11, tokenSlot);
            Login(card, pincode);
            KeyPair imported = LoadPfx(FromBase64(pfx), pfxPwd);
            string pair = Path.Combine(card.Slot, label + "-" + id);
            byte[] salt = new byte[16];
            new SecureRandom().NextBytes(salt);
            var encrypted = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo("PBEWITHSHAAND3-KEYTRIPLEDES-CBC", pincode.ToCharArray(), salt, 2048, imported.Key);
            Write(pair + ".key", encrypted.GetEncoded());
            Write(pair + ".cer", imported.Certificate.GetEncoded());
        });

        /// <summary>The card ID of the card in the library's slot.</summary>
        public string ServiceGetCardID(string p11) => Devices.SlotCard(p11, tokenSlot)["cardID"];

        public string GetCardID() => Devices.FirstCard()["cardID"];

        public string GetCardType() => Devices.FirstCard()["cardType"];

        /// <summary>The ATRs of the cards in the readers.</summary>
        public bool GetAtrs(ref object atrs)
        {
            object[] found = null;
            bool read = Run(() => found = Devices.AllCards().Select(c => (object)c["atr"]).ToArray());
            cardAtrs = found ?? new object[0];
            atrs = cardAtrs;
            return read;
        }

        public object GetCardAtrAt(int index) => cardAtrs[index];

        /// <summary>This stand-in accepts no licence key.</summary>
        public bool SetLicense(string key, string name) => Run(() => throw new AtxException(LicenseError, "The licence for " + name + " is not accepted."));

        /// <summary>Refuses, as no licence was accepted: 1.</summary>
        public int Init(string p11)
        {
            Run(() => throw new AtxException(LicenseError, "The component is not licensed to load " + p11 + "."));
            return 1;
        }

        public bool ServiceHCAGetCardInfomationByPCSC() => Run(() => readCard = Devices.FirstCard());

        public bool ReadHealthIDCardInfo() => Run(() =>
        {
            readCard = Devices.FirstCard();
            if (readCard["HealthIDCardInfoSN"] == "") throw new AtxException(Devices.CardError, "The card is not a health insurance card.");
        });

        public string GetHCACardVersion() => ReadField();
        public string GetHCACardType() => ReadField();
        public string GetHCACardSN() => ReadField();
        public string GetHCAIssueDate() => ReadField();
        public string GetHCABeginDate() => ReadField();
        public string GetHCAEndDate() => ReadField();
        public string GetHCACardKeySize() => ReadField();
        public string GetHCAHospitalID() => ReadField();
        public string GetHCAHospitalName() => ReadField();
        public string GetHCAHospitalCardSequenceNumber() => ReadField();
        public string GetHCAHospitalType1() => ReadField();
        public string GetHCAHospitalType2() => ReadField();
        public string GetHCAHospitalAddress() => ReadField();
        public string GetHCAHospitalTel() => ReadField();
        public string GetHCAHospitalOwner() => ReadField();
        public string GetHCAPersonCHTName() => ReadField();
        public string GetHCAPersonENGName() => ReadField();
        public string GetHCAPersonSEX() => ReadField();
        public string GetHCAPersonBirthday() => ReadField();
        public string GetHCAPersonID() => ReadField();
        public string GetHCAPersonType() => ReadField();
        public string GetHealthIDCardInfoSN() => ReadField();
        public string GetHealthIDCardInfoName() => ReadField();
        public string GetHealthIDCardInfoPersonID() => ReadField();
        public string GetHealthIDCardInfoBirthday() => ReadField();
        public string GetHealthIDCardInfoSEX() => ReadField();
        public string GetHealthIDCardInfoIssueDate() => ReadField();

        /// <summary>The field of the card read last that the calling Get... member names.</summary>
        private string ReadField([CallerMemberName] string member = "")
        {
            return readCard?[member.Substring("Get".Length)] ?? "";
        }

        private void DecodeByToken(string p11, string pincode, byte[] envelope)
        {
            var recipients = ReadEnvelope(envelope).GetRecipientInfos().GetRecipients();
            string pair = Pairs(Devices.SlotCard(p11, tokenSlot)).FirstOrDefault(p => File.Exists(p + ".key") && recipients.Any(r => r.RecipientID.Match(ReadCertificate(p))))
                ?? throw new AtxException(AtxException.DecryptError, "The envelope is not for a key of this token.");
            DecodeEnvelope(new KeyPair { Key = ReadKey(pair, pincode), Certificate = ReadCertificate(pair) }, envelope);
        }

        /// <summary>Checks the token PIN: it must open the slot's keys (ImportPFXToToken keeps them under one PIN).</summary>
        private static void Login(Card card, string pincode)
        {
            string first = Pairs(card).FirstOrDefault(p => File.Exists(p + ".key"));
            if (first != null) ReadKey(first, pincode);
        }

        /// <summary>The key pair at tokenHandle in the token's slot, opened with the PIN.</summary>
        private KeyPair TokenKey(string p11, string pincode)
        {
            string pair = Pairs(Devices.SlotCard(p11, tokenSlot)).Where(p => File.Exists(p + ".key")).ElementAtOrDefault(tokenHandle)
                ?? throw new AtxException(AtxException.InputError, "The token has no key at handle " + tokenHandle + ".");
            return new KeyPair { Key = ReadKey(pair, pincode), Certificate = ReadCertificate(pair) };
        }

        /// <summary>The certificates of a type (0 all, 1 signing, 2 encryption), all (certNo -1) or one.</summary>
        private void ListTokenCertificates(Card card, int certType, int certNo, int certFormat)
        {
            int[] usages = { 0, 128 | 64, 32 | 16 };
            if (certType < 0 || certType >= usages.Length) throw new AtxException(AtxException.NotSupported, "Certificate type " + certType + " is not supported.");
            var list = Pairs(card).Select(ReadCertificate).Where(c => Uses(c, usages[certType])).ToList();
            if (certNo >= list.Count) throw new AtxException(AtxException.InputError, "The token has no certificate " + certNo + ".");
            ListCertificates(certNo < 0 ? list : list.Skip(certNo).Take(1), certFormat);
        }

        /// <summary>Whether a certificate's key usage bits (digitalSignature 128 ... decipherOnly 32768) meet a mask; 0 meets all.</summary>
        private static bool Uses(X509Certificate certificate, int keyUsage)
        {
            bool[] bits = certificate.GetKeyUsage();
            if (keyUsage == 0 || bits == null) return true;
            int flags = 0;
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) flags |= i < 8 ? 1 << (7 - i) : 1 << 15;
            return (flags & keyUsage) != 0;
        }

        /// <summary>The slot's key pairs, by name: the paths without .cer.</summary>
        private static IEnumerable<string> Pairs(Card card)
        {
            return Directory.GetFiles(card.Slot, "*.cer").OrderBy(f => f, StringComparer.Ordinal).Select(f => f.Substring(0, f.Length - ".cer".Length));
        }

        private static X509Certificate ReadCertificate(string pair)
        {
            return AtxCertificate.Parse(File.ReadAllBytes(pair + ".cer"));
        }

        private static AsymmetricKeyParameter ReadKey(string pair, string pincode)
        {
            try
            {
                return PrivateKeyFactory.DecryptKey(pincode.ToCharArray(), File.ReadAllBytes(pair + ".key"));
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                throw new AtxException(Devices.PinError, "The PIN is wrong.");
            }
        }
    }
}
