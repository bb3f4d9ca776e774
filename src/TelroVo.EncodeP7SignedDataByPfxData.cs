/*
 * Creates three COM objects by ProgID: a client, a certificate and a utility. It configures the
 * client's signing algorithm and optionally the utility's code page, then asks the client to
 * produce PKCS#7 signed data from a PFX. On success, the client's certificates are turned into
 * Base64 and parsed through the certificate object into certInfoObject by GetCertificateInfos. On
 * failure, the message and code come from the client. Thrown errors become a prefixed message, and
 * the client is always finalized before returning.
 */
namespace EvmeZa
{
    using System;
    using Newtonsoft.Json.Linq;

    internal partial class TelroVo
    {
        /// <summary>
        /// Signs inputData.pfx with inputData.pfxPwd through the registered TelroVoAtx COM
        /// components. Returns true only when the sign call succeeds; on false, message and code
        /// carry the error.
        /// </summary>
        public static bool EncodeP7SignedDataByPfxData(BrameroDTO.EncodeP7SignedDataByPfxData inputData, out string p7SignedData, out string signature, out string certificate, out JObject certInfoObject, out string message, out string code)
        {
            // The COM handles are declared outside the try so the finally block can still reach
            // them after an exception.
            Type atxClientType = null;
            Type atxCertificateType = null;
            Type atxUtilityType = null;
            dynamic atxClient = null;
            dynamic atxCertificate = null;
            dynamic atxUtility = null;
            // Every out parameter gets a default before the try, because the catch path returns
            // without assigning them again.
            p7SignedData = "";
            signature = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                // Each ProgID is first resolved and then instantiated, and a null at either step
                // throws. The catch turns that into a message, and code keeps the NancyCodeDefault
                // value.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                atxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (atxCertificateType == null)
                {
                    throw new Exception(Resource.GetAtxCertificateNullError);
                }
                atxCertificate = Activator.CreateInstance(atxCertificateType);
                if (atxCertificate == null)
                {
                    throw new Exception(Resource.GetAtxCertificateNullError);
                }
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                atxClient.RSASignAlg(inputData.signAlg.Value);
                // The code page is set only when the caller supplies one; otherwise the utility
                // keeps whatever code page it already had.
                if (inputData.codePage.HasValue)
                {
                    atxUtility.codePage = inputData.codePage.GetValueOrDefault();
                }
                if (atxClient.ServiceEncodeP7SignedDataByPFXData(inputData.pfx, inputData.pfxPwd, inputData.ticket, inputData.p7Format.Value))
                {
                    p7SignedData = atxClient.p7SignedData;
                    signature = atxClient.signature;
                    // This Base64 string is the returned certificate, the value loaded into
                    // B64Cert and the input GetCertificateInfos parses as CERT_FMT_BASE64.
                    certificate = atxUtility.BSTR_BinToB64(atxClient.certificates);
                    atxCertificate.B64Cert = certificate;
                    certInfoObject = TelroVo.GetCertificateInfos(atxCertificate, atxUtility, certInfoObject, certificate, CERT_FMT_BASE64);
                    // On success the code is still read from the client, so callers see its code
                    // in both outcomes.
                    code = atxClient.GetErrorCode();
                    return true;
                }
                message = atxClient.GetErrorMessage();
                code = atxClient.GetErrorCode();
                return false;
            }
            catch (Exception exception)
            {
                // The message becomes NancyError followed by the exception text, for example the
                // null-ProgID resource message.
                message = Resource.NancyError;
                message = message + exception.Message;
                return false;
            }
            finally
            {
                // This runs after either return. Only the client gets Finalize; the certificate
                // and utility references are just cleared.
                if (atxClient != null)
                {
                    atxClient.Finalize();
                }
                atxClient = null;
                atxCertificate = null;
                atxUtility = null;
            }
        }
    }
}
