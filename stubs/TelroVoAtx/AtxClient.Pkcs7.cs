// Stand-in for the COM component TelroVoAtx (not on this machine): AtxClient's PFX, signing,
// PKCS#7 and envelope members, done with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;

namespace TelroVoAtx
{
    public partial class AtxClient
    {
        /// <summary>A private key with its certificate, from a PFX or a token.</summary>
        private class KeyPair
        {
            internal AsymmetricKeyParameter Key;
            internal X509Certificate Certificate;
        }

        private string digestName = "SHA1";

        /// <summary>The signature algorithm: 203 SHA-1 with RSA, 208 SHA-256 with RSA.</summary>
        public bool RSASignAlg(int algorithm)
        {
            digestName = algorithm == 203 ? "SHA1" : algorithm == 208 ? "SHA256" : null;
            return digestName != null;
        }

        public bool GetCertFromPFX(string pfxPath, string password, string certFormat) => Run(() =>
            ListCertificates(new[] { LoadPfx(ReadAll(pfxPath), password).Certificate }, int.Parse(certFormat)));

        public bool GetCertFromPFXData(string pfx, string password, string certFormat) => Run(() =>
            ListCertificates(new[] { LoadPfx(FromBase64(pfx), password).Certificate }, int.Parse(certFormat)));

        public bool ServiceSignDataByPFX(string pfxPath, string password, string ticket, int sigFormat) => Run(() =>
            SignData(LoadPfx(ReadAll(pfxPath), password), ticket, sigFormat));

        public bool ServiceSignDataByPFXData(string pfx, string password, string ticket, int sigFormat) => Run(() =>
            SignData(LoadPfx(FromBase64(pfx), password), ticket, sigFormat));

        public bool ServiceEncodeP7SignedDataByPFX(string pfxPath, string password, string ticket, int p7Format) => Run(() =>
            EncodeP7SignedData(LoadPfx(ReadAll(pfxPath), password), ticket, p7Format));

        public bool ServiceEncodeP7SignedDataByPFXData(string pfx, string password, string ticket, int p7Format) => Run(() =>
            EncodeP7SignedData(LoadPfx(FromBase64(pfx), password), ticket, p7Format));

        public bool ServiceAddP7SignedDataByPfx(string pfxPath, string password, string oldP7, int oldP7Format, int newP7Format) => Run(() =>
            AddP7SignedData(LoadPfx(ReadAll(pfxPath), password), oldP7, oldP7Format, newP7Format));

        public bool ServiceAddP7SignedDataByPfxData(string pfx, string password, string oldP7, int oldP7Format, int newP7Format) => Run(() =>
            AddP7SignedData(LoadPfx(FromBase64(pfx), password), oldP7, oldP7Format, newP7Format));

        public bool DecodeByPfx(string envData, string pfxPath, string password, string envFormat) => Run(() =>
            DecodeEnvelope(LoadPfx(ReadAll(pfxPath), password), Binary.Decode(envData, int.Parse(envFormat), codePageValue)));

        public bool DecodeByPFXData(string envData, string pfx, string password, string envFormat) => Run(() =>
            DecodeEnvelope(LoadPfx(FromBase64(pfx), password), Binary.Decode(envData, int.Parse(envFormat), codePageValue)));

        /// <summary>Envelopes binary data, or a text in the code page, for a comma-separated list of certificates.</summary>
        public bool EncodeByCert(object data, string certList, string certFormat, int envFormat) => Run(() =>
        {
            var recipients = certList.Split(',').Select(c => AtxCertificate.Parse(Binary.Decode(c.Trim(), int.Parse(certFormat), 0)));
            envEncodedData = Binary.Encode(Envelope(Binary.ToBytes(data, codePageValue), recipients, 1), envFormat, 0);
        });

        /// <summary>Envelopes a file for the certificate in a file (DER or Base64); cmsDataType 0 writes DER, 1 Base64.</summary>
        public bool EncodeFileByCert(string inputPath, string certPath, string outputPath, int cmsDataType, int secretKeyAlg) => Run(() =>
        {
            byte[] envelope = Envelope(ReadAll(inputPath), new[] { ReadCertificateFile(certPath) }, secretKeyAlg);
            byte[] output = cmsDataType == 1 ? System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(envelope)) : envelope;
            Write(outputPath == "" ? inputPath + ".p7e" : outputPath, output);
        });

        /// <summary>Envelopes binary data, or a text in the code page, for a password.</summary>
        public bool EncodeByPwd(object data, string password, int algorithm, string envFormat) => Run(() =>
        {
            var generator = new CmsEnvelopedDataGenerator();
            byte[] salt = new byte[16];
            new SecureRandom().NextBytes(salt);
            string cipher = CipherOf(algorithm);
            generator.AddPasswordRecipient(new Pkcs5Scheme2Utf8PbeKey(password.ToCharArray(), salt, 2048), cipher);
            byte[] envelope = generator.Generate(new CmsProcessableByteArray(Binary.ToBytes(data, codePageValue)), cipher).GetEncoded();
            envEncodedData = Binary.Encode(envelope, int.Parse(envFormat), 0);
        });

        public bool DecodeByPwd(string envData, string password, string envFormat) => Run(() =>
        {
            var recipient = ReadEnvelope(Binary.Decode(envData, int.Parse(envFormat), 0)).GetRecipientInfos().GetRecipients()
                .OfType<PasswordRecipientInformation>().FirstOrDefault()
                ?? throw new AtxException(AtxException.DecryptError, "The envelope is not for a password.");
            Decrypted(() => recipient.GetContent(new Pkcs5Scheme2Utf8PbeKey(password.ToCharArray(), recipient.KeyDerivationAlgorithm)));
        });

        /// <summary>Builds a PKCS#7 from a content (text in the code page), its RSA signature and the signer's certificate.</summary>
        public bool EncodeP7(string content, object signature, object cert, string p7Format) => Run(() =>
        {
            byte[] data = Binary.ToBytes(content, codePageValue);
            byte[] signatureBytes = Binary.ToBytes(signature, 0);
            X509Certificate certificate = AtxCertificate.Parse(Binary.ToBytes(cert, 0));
            string digest = new[] { "SHA256", "SHA1" }.FirstOrDefault(d => Verifies(certificate, d, data, signatureBytes))
                ?? throw new AtxException(AtxException.VerifyError, "The signature does not match the content and certificate.");
            var digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(DigestUtilities.GetObjectIdentifier(digest).Id), DerNull.Instance);
            var signer = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(certificate.CertificateStructure)), digestAlgorithm,
                (Asn1Set)null, new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(signatureBytes), (Asn1Set)null);
            var signedData = new SignedData(new DerSet(digestAlgorithm), new ContentInfo(CmsObjectIdentifiers.Data, new DerOctetString(data)),
                new DerSet(certificate.CertificateStructure), null, new DerSet(signer));
            p7SignedData = Binary.Encode(new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der), int.Parse(p7Format), 0);
        });

        /// <summary>Reads a PKCS#7: its content and its certificates in hex.</summary>
        public bool DecodeP7(string p7, string p7Format) => Run(() =>
        {
            CmsSignedData signedData = ReadSignedData(p7, int.Parse(p7Format));
            contentBytes = ContentOf(signedData) ?? new byte[0];
            ListCertificates(signedData.GetCertificates().EnumerateMatches(null), 0);
        });

        /// <summary>Verifies every signer of a PKCS#7 and, when asked, that the signer's certificate is valid and issued by rootCert (Base64).</summary>
        public bool VerifyP7(string p7, bool isVerifyCert, string rootCert, string p7Format) => Run(() =>
        {
            CmsSignedData signedData = ReadSignedData(p7, int.Parse(p7Format));
            foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
            {
                X509Certificate certificate = signedData.GetCertificates().EnumerateMatches(signer.SignerID).FirstOrDefault()
                    ?? throw new AtxException(AtxException.VerifyError, "The PKCS#7 lacks a signer's certificate.");
                bool valid;
                try { valid = signer.Verify(certificate); }
                catch (CmsException ex) { throw new AtxException(AtxException.VerifyError, "The signature does not verify: " + ex.Message); }
                if (!valid) throw new AtxException(AtxException.VerifyError, "The signature does not verify.");
                if (isVerifyCert) VerifyCertificate(certificate, AtxCertificate.Parse(FromBase64(rootCert)));
            }
        });

        /// <summary>Joins a p7k (an envelope without its encrypted content) and the encrypted content into a p7v (the whole envelope).</summary>
        public bool MergeP7kEnc(string p7kPath, string encPath, string p7vPath) => Run(() =>
        {
            EnvelopedData envelope = EnvelopedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(ReadAll(p7kPath))).Content);
            EncryptedContentInfo info = envelope.EncryptedContentInfo;
            if (info.EncryptedContent != null) throw new AtxException(AtxException.InputError, p7kPath + " holds encrypted content already.");
            var merged = new EncryptedContentInfo(info.ContentType, info.ContentEncryptionAlgorithm, new DerOctetString(ReadAll(encPath)));
            WriteEnvelope(p7vPath, envelope, merged);
        });

        /// <summary>Splits a p7v into its p7k and its encrypted content.</summary>
        public bool SeparateP7v(string p7vPath, string p7kPath, string encPath) => Run(() =>
        {
            EnvelopedData envelope = EnvelopedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(ReadAll(p7vPath))).Content);
            EncryptedContentInfo info = envelope.EncryptedContentInfo;
            if (info.EncryptedContent == null) throw new AtxException(AtxException.InputError, p7vPath + " holds no encrypted content.");
            WriteEnvelope(p7kPath, envelope, new EncryptedContentInfo(info.ContentType, info.ContentEncryptionAlgorithm, null));
            Write(encPath, info.EncryptedContent.GetOctets());
        });

        private static void WriteEnvelope(string path, EnvelopedData envelope, EncryptedContentInfo info)
        {
            var written = new EnvelopedData(envelope.OriginatorInfo, envelope.RecipientInfos, info, envelope.UnprotectedAttrs);
            Write(path, new ContentInfo(CmsObjectIdentifiers.EnvelopedData, written).GetEncoded(Asn1Encodable.Der));
        }

        private void SignData(KeyPair signer, string ticket, int sigFormat)
        {
            ISigner rsa = SignerUtilities.GetSigner(Digest() + "withRSA");
            rsa.Init(true, signer.Key);
            byte[] data = Binary.ToBytes(ticket, codePageValue);
            rsa.BlockUpdate(data, 0, data.Length);
            signature = Binary.Encode(rsa.GenerateSignature(), sigFormat, 0);
            certificates = Binary.ToObjects(signer.Certificate.GetEncoded());
        }

        private void EncodeP7SignedData(KeyPair signer, string ticket, int p7Format)
        {
            var generator = new CmsSignedDataGenerator();
            generator.AddSigner(signer.Key, signer.Certificate, DigestOid());
            generator.AddCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { signer.Certificate }));
            CmsSignedData signedData = generator.Generate(new CmsProcessableByteArray(Binary.ToBytes(ticket, codePageValue)), true);
            p7SignedData = Binary.Encode(signedData.GetEncoded(), p7Format, 0);
            signature = Binary.Encode(signedData.GetSignerInfos().GetSigners().First().GetSignature(), p7Format, 0);
            certificates = Binary.ToObjects(signer.Certificate.GetEncoded());
        }

        private void AddP7SignedData(KeyPair signer, string oldP7, int oldP7Format, int newP7Format)
        {
            CmsSignedData old = ReadSignedData(oldP7, oldP7Format);
            var generator = new CmsSignedDataGenerator();
            generator.AddSigners(old.GetSignerInfos());
            generator.AddSigner(signer.Key, signer.Certificate, DigestOid());
            var all = old.GetCertificates().EnumerateMatches(null).ToList();
            if (!all.Contains(signer.Certificate)) all.Add(signer.Certificate);
            generator.AddCertificates(CollectionUtilities.CreateStore(all));
            var content = ContentOf(old) ?? throw new AtxException(AtxException.InputError, "The PKCS#7 holds no content to sign.");
            p7SignedData = Binary.Encode(generator.Generate(new CmsProcessableByteArray(content), true).GetEncoded(), newP7Format, 0);
            certificates = Binary.ToObjects(signer.Certificate.GetEncoded());
        }

        private void DecodeEnvelope(KeyPair recipient, byte[] envelope)
        {
            var info = ReadEnvelope(envelope).GetRecipientInfos().GetRecipients().FirstOrDefault(r => r.RecipientID.Match(recipient.Certificate))
                ?? throw new AtxException(AtxException.DecryptError, "The envelope is not for this certificate.");
            Decrypted(() => info.GetContent(recipient.Key));
        }

        private void Decrypted(Func<byte[]> open)
        {
            byte[] data;
            try { data = open(); }
            catch (Exception ex) when (ex is CmsException || ex is InvalidCipherTextException || ex is ArgumentException)
            {
                throw new AtxException(AtxException.DecryptError, "The envelope does not open: " + ex.Message);
            }
            envDecodedBinData = Binary.ToObjects(data);
            envDecodedData = Binary.GetEncoding(codePageValue).GetString(data);
        }

        private void ListCertificates(IEnumerable<X509Certificate> list, int certFormat)
        {
            certificates = list.Select(c => (object)Binary.Encode(c.GetEncoded(), certFormat, 0)).ToArray();
        }

        private string Digest()
        {
            return digestName ?? throw new AtxException(AtxException.NotSupported, "The signature algorithm is not supported.");
        }

        private string DigestOid()
        {
            return Digest() == "SHA1" ? CmsSignedGenerator.DigestSha1 : CmsSignedGenerator.DigestSha256;
        }

        /// <summary>The content cipher of an algorithm number: 1 3DES-CBC, 11 AES-256-CBC.</summary>
        private static string CipherOf(int algorithm)
        {
            switch (algorithm)
            {
                case 1: return CmsEnvelopedGenerator.DesEde3Cbc;
                case 11: return CmsEnvelopedGenerator.Aes256Cbc;
                default: throw new AtxException(AtxException.NotSupported, "Cipher " + algorithm + " is not supported.");
            }
        }

        private static byte[] Envelope(byte[] data, IEnumerable<X509Certificate> recipients, int algorithm)
        {
            var generator = new CmsEnvelopedDataGenerator();
            foreach (X509Certificate recipient in recipients)
                generator.AddKeyTransRecipient(recipient);
            return generator.Generate(new CmsProcessableByteArray(data), CipherOf(algorithm)).GetEncoded();
        }

        private static bool Verifies(X509Certificate certificate, string digest, byte[] data, byte[] signatureBytes)
        {
            ISigner rsa = SignerUtilities.GetSigner(digest + "withRSA");
            rsa.Init(false, certificate.GetPublicKey());
            rsa.BlockUpdate(data, 0, data.Length);
            return rsa.VerifySignature(signatureBytes);
        }

        private static void VerifyCertificate(X509Certificate certificate, X509Certificate root)
        {
            try
            {
                certificate.Verify(root.GetPublicKey());
                certificate.CheckValidity();
            }
            catch (Exception ex) when (ex is GeneralSecurityException || ex is InvalidKeyException || ex is SignatureException)
            {
                throw new AtxException(AtxException.VerifyError, "The signer's certificate is not valid under the root certificate: " + ex.Message);
            }
        }

        private static KeyPair LoadPfx(byte[] pfx, string password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            try
            {
                store.Load(new MemoryStream(pfx), password.ToCharArray());
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new AtxException(AtxException.PfxError, "Cannot open the PFX: " + ex.Message);
            }
            string alias = store.Aliases.FirstOrDefault(store.IsKeyEntry)
                ?? throw new AtxException(AtxException.PfxError, "The PFX holds no private key.");
            return new KeyPair { Key = store.GetKey(alias).Key, Certificate = store.GetCertificate(alias).Certificate };
        }

        private static CmsSignedData ReadSignedData(string p7, int format)
        {
            try
            {
                return new CmsSignedData(Binary.Decode(p7, format, 0));
            }
            catch (Exception ex) when (ex is CmsException || ex is IOException || ex is ArgumentException || ex is FormatException)
            {
                throw new AtxException(AtxException.InputError, "Not a PKCS#7 signed data: " + ex.Message);
            }
        }

        private static byte[] ContentOf(CmsSignedData signedData)
        {
            if (signedData.SignedContent == null) return null;
            var stream = new MemoryStream();
            signedData.SignedContent.Write(stream);
            return stream.ToArray();
        }

        private static CmsEnvelopedData ReadEnvelope(byte[] envelope)
        {
            try
            {
                return new CmsEnvelopedData(envelope);
            }
            catch (Exception ex) when (ex is CmsException || ex is IOException || ex is ArgumentException)
            {
                throw new AtxException(AtxException.DecryptError, "Not an envelope: " + ex.Message);
            }
        }

        private static X509Certificate ReadCertificateFile(string path)
        {
            byte[] bytes = ReadAll(path);
            string text = System.Text.Encoding.ASCII.GetString(bytes);
            if (text.Contains("-----BEGIN"))
                bytes = Convert.FromBase64String(string.Join("", text.Split('\n').Where(l => !l.StartsWith("-----"))));
            return AtxCertificate.Parse(bytes);
        }

        private static byte[] FromBase64(string data)
        {
            try
            {
                return Convert.FromBase64String(data);
            }
            catch (FormatException ex)
            {
                throw new AtxException(AtxException.InputError, ex.Message);
            }
        }
    }
}
