/*
 * Builds a JSON description of a certificate by reading properties one at a time from a
 * dynamically typed certificate object and adding each under a key taken from
 * MessageResource.Certificate. Each read has its own try block, so a failure is judged for that
 * property alone. An exception whose message contains the marker text is swallowed and that key is
 * left out, while other failures are replaced by a short numeric code naming the step. The
 * caller's JObject is filled in place and returned.
 */
namespace EvmeZa
{
    using System;
    using System.CodeDom.Compiler;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using Topshelf;
    using Nancy;
    using Nancy.Hosting.Self;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;
    using NLog;

    internal partial class TelroVo
    {
        /// <summary>
        /// Properties are bound at run time through dynamic, so a missing member or a failed read
        /// surfaces as an exception inside that step's try block. JObject.Add throws if the key
        /// already exists, so a certInfoObject that already holds, say, the serial number key ends
        /// in exception "01".
        /// </summary>
        private static JObject GetCertificateInfos(dynamic _atxCertificate, dynamic _atxUtility, JObject certInfoObject, string cert, int? certFormat)
        {
            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.serialNumber.ToString(), _atxCertificate.SerialNumber));
            }
            catch (Exception e)
            {
                // IndexOf returns -1 when the marker text is absent. In that case a bare code
                // replaces the original exception and its message. When the marker is present, the
                // key is skipped and the later reads still run.
                if (e.Message.IndexOf("操作順利完成").Equals(-1))
                    throw new Exception("01");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.subject.ToString(), _atxCertificate.SubjectString));
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("操作順利完成").Equals(-1))
                    throw new Exception("02");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.issuer.ToString(), _atxCertificate.IssuerString));
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("操作順利完成").Equals(-1))
                    throw new Exception("03");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.commonName.ToString(), _atxCertificate.CommonName));
            }
            catch (Exception e)
            {
                // The code B000000C is tolerated here as well, but the check is <= 0, so the
                // exception is still thrown as "04" when that code starts at position 0 of the
                // message.
                if (e.Message.IndexOf("操作順利完成").Equals(-1) && e.Message.IndexOf("B000000C") <= 0)
                    throw new Exception("04");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.fromDate.ToString(), _atxCertificate.FromDate));
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("操作順利完成").Equals(-1))
                    throw new Exception("05");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.toDate.ToString(), _atxCertificate.ToDate));
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("操作順利完成").Equals(-1))
                    throw new Exception("06");
            }

            try
            {
                // Any exception from the fingerprint helper, which also gets the utility object,
                // the raw certificate and its format, is handled the same way and surfaces as
                // "07".
                certInfoObject.Add(new JProperty(MessageResource.Certificate.fingerPrint.ToString(), fingerprint(_atxCertificate, _atxUtility, cert, certFormat)));
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("操作順利完成").Equals(-1))
                    throw new Exception("07");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.citizenID.ToString(), _atxCertificate.CitizenID));
            }
            catch (Exception e)
            {
                // D0040000 is tolerated with the same <= 0 rule, so a match at the very start of
                // the message still throws "08".
                if (e.Message.IndexOf("操作順利完成").Equals(-1) && e.Message.IndexOf("D0040000") <= 0)
                    throw new Exception("08");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.citizenEmail.ToString(), _atxCertificate.CitizenEmail));
            }
            catch (Exception e)
            {
                // Unlike the other steps, this one rethrows the original exception rather than a
                // code. It tolerates "Insufficient" anywhere, including position 0, because the
                // check is < 0.
                if (e.Message.IndexOf("操作順利完成").Equals(-1) && e.Message.IndexOf("Insufficient") < 0)
                    throw e;
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.organizationID.ToString(), _atxCertificate.OrganizationID));
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("操作順利完成").Equals(-1) && e.Message.IndexOf("D0040000") <= 0)
                    throw new Exception("10");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.rank.ToString(), _atxCertificate.Rank));
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("操作順利完成").Equals(-1))
                    throw new Exception("11");
            }

            try
            {
                certInfoObject.Add(new JProperty(MessageResource.Certificate.gcaType.ToString(), _atxCertificate.GCAType));
            }
            catch (Exception e)
            {
                // This step throws the same code "10" as the organization ID step, so a caller
                // cannot tell the two failures apart by code.
                if (e.Message.IndexOf("操作順利完成").Equals(-1) && e.Message.IndexOf("D0040000") <= 0)
                    throw new Exception("10");
            }
            // Returns the same instance that was passed in, with only the keys that were read
            // without error added.
            return certInfoObject;
        }
    }
}
