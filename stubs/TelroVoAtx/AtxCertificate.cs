// Stand-in for the COM component TelroVoAtx (not on this machine): AtxCertificate, the fields of
// one X.509 certificate set in hex or Base64.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace TelroVoAtx
{
    public class AtxCertificate
    {
        private X509Certificate certificate;

        public string B64Cert
        {
            get => Convert.ToBase64String(Certificate.GetEncoded());
            set => certificate = Parse(Convert.FromBase64String(value));
        }

        public string HexCert
        {
            get => Binary.ToHex(Certificate.GetEncoded());
            set => certificate = Parse(Binary.FromHex(value));
        }

        public string SerialNumber => Certificate.SerialNumber.ToString(16).ToUpperInvariant();

        public string SubjectString => Certificate.SubjectDN.ToString();

        public string IssuerString => Certificate.IssuerDN.ToString();

        public string CommonName => SubjectValue(X509Name.CN);

        public string FromDate => Certificate.NotBefore.ToUniversalTime().ToString("yyyyMMddHHmmss");

        public string ToDate => Certificate.NotAfter.ToUniversalTime().ToString("yyyyMMddHHmmss");

        /// <summary>The holder's identity number: the subject's serialNumber attribute.</summary>
        public string CitizenID => SubjectValue(X509Name.SerialNumber);

        /// <summary>The holder's e-mail: the subject alternative name's rfc822Name, else the subject's emailAddress.</summary>
        public string CitizenEmail
        {
            get
            {
                var names = Certificate.GetSubjectAlternativeNames();
                var email = names?.FirstOrDefault(n => Convert.ToInt32(n[0]) == GeneralName.Rfc822Name);
                return email != null ? Convert.ToString(email[1]) : SubjectValue(X509Name.EmailAddress);
            }
        }

        /// <summary>The organization's identifier: the subject's organizationIdentifier attribute.</summary>
        public string OrganizationID => SubjectValue(new DerObjectIdentifier("2.5.4.97"));

        /// <summary>The assurance level: the certificate policy identifiers, comma-separated.</summary>
        public string Rank
        {
            get
            {
                var policies = Certificate.GetExtensionValue(X509Extensions.CertificatePolicies);
                if (policies == null) return "";
                var sequence = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(policies.GetOctets()));
                return string.Join(",", sequence.Cast<Asn1Encodable>().Select(p => PolicyInformation.GetInstance(p).PolicyIdentifier.Id));
            }
        }

        /// <summary>The kind of certificate: CA for an authority, else EE for an end entity.</summary>
        public string GCAType => Certificate.GetBasicConstraints() >= 0 ? "CA" : "EE";

        private X509Certificate Certificate => certificate ?? throw new AtxException(AtxException.InputError, "No certificate is set.");

        internal static X509Certificate Parse(byte[] der)
        {
            try
            {
                return new X509CertificateParser().ReadCertificate(der) ?? throw new ArgumentException("no data");
            }
            catch (Exception ex)
            {
                throw new AtxException(AtxException.InputError, "Not a certificate: " + ex.Message);
            }
        }

        private string SubjectValue(DerObjectIdentifier attribute)
        {
            return string.Join(",", Certificate.SubjectDN.GetValueList(attribute));
        }
    }
}
