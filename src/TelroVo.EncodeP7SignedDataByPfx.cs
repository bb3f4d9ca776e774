/*
 * Signs a ticket with a PFX file through objects created at runtime from ProgIDs, and returns the
 * P7 signed data, the signature, the Base64 signer certificate and the certificate details as
 * JSON. The client, certificate and utility objects are created in turn, and a missing type or
 * failed creation throws. After setup the client signs, and its results are copied into the out
 * parameters. A service failure returns the component's own message and code, and an exception
 * returns a prefixed message. The finally block finalizes the client whenever it was created.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool EncodeP7SignedDataByPfx(BrameroDTO.EncodeP7SignedDataByPfx inputData, out string p7SignedData, out string signature, out string certificate, out JObject certInfoObject, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;

            Type atxCertificateType = null;
            dynamic atxCertificate = null;

            Type atxUtilityType = null;
            dynamic atxUtility = null;

            // Every out value gets a default first, so each return path leaves them assigned.
            p7SignedData = "";
            signature = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            // Only the client's error code overwrites this, on success or service failure; after
            // an exception the default remains.
            code = Resource.NancyCodeDefault;

            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                atxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (atxCertificateType == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);
                atxCertificate = Activator.CreateInstance(atxCertificateType);
                if (atxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);


                atxClient.RSASignAlg(inputData.signAlg.Value);
                // The code page is set only when supplied and before the service call; otherwise
                // the utility keeps its own setting.
                if (inputData.codePage != null)
                {
                    atxUtility.codePage = inputData.codePage.GetValueOrDefault();
                }
                var r = atxClient.ServiceEncodeP7SignedDataByPFX(inputData.pfxPath, inputData.pfxPwd, inputData.ticket, inputData.p7Format.Value);

                // r is dynamic, so the negation relies on the service returning a boolean.
                if (!r)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }

                p7SignedData = atxClient.p7SignedData;
                signature = atxClient.signature;
                // The client's binary certificate data becomes Base64 here, and that text is both
                // returned and loaded into the certificate object.
                certificate = atxUtility.BSTR_BinToB64(atxClient.certificates);
                // B64Cert is assigned before the details are read, so the certificate object holds
                // this signer's certificate.
                atxCertificate.B64Cert = certificate;
                certInfoObject = GetCertificateInfos(atxCertificate, atxUtility, certInfoObject, certificate, CERT_FMT_BASE64);
                code = atxClient.GetErrorCode();
            }
            catch (Exception ex)
            {
                // Out values assigned before the exception keep their values, so callers should
                // rely on the false result.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // Finalize runs only on a client that was created; all three references are then
                // cleared.
                if (atxClient != null)
                    atxClient.Finalize();

                atxClient = null;
                atxCertificate = null;
                atxUtility = null;
            }
            
            return true;
        }
    }
}
