/*
 * Extracts the first certificate from PFX data through three late-bound objects created by ProgID
 * and returns it as a one-element JSON array. The client object opens the PFX with its password in
 * the requested format. The certificate object is then loaded with that certificate as hex or
 * Base64, and GetCertificateInfos fills a JSON object from it with the utility object's help. The
 * certificate text, converted to Base64 when hex, is added under a certificate key. Failures
 * return false with a message and code.
 */
namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool GetCertFromPfxData(BrameroDTO.GetCertFromPfxData inputData, out Newtonsoft.Json.Linq.JArray certtificateJArray, out string message, out string code)
        {
            certtificateJArray = new Newtonsoft.Json.Linq.JArray();

            message = "";
            // Exceptions leave code at this default, because the catch block only sets message.
            code = EvmeZa.Resource.NancyCodeDefault;

            System.Type atxClientType;
            dynamic atxClient = null;

            System.Type atxCertType;
            dynamic atxCert = null;

            System.Type atxUtilityType;
            dynamic atxUtility = null;

            try
            {
                // Each object is resolved and created in turn, and a null type or instance throws
                // with that object's own error text.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                if (null == atxClientType)
                    throw new System.Exception(EvmeZa.Resource.GetAtxClientNullError);

                atxClient = System.Activator.CreateInstance(atxClientType);

                if (null == atxClient)
                    throw new System.Exception(EvmeZa.Resource.GetAtxClientNullError);

                atxCertType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");

                if (null == atxCertType)
                    throw new System.Exception(EvmeZa.Resource.GetAtxCertificateNullError);

                atxCert = System.Activator.CreateInstance(atxCertType);

                if (null == atxCert)
                    throw new System.Exception(EvmeZa.Resource.GetAtxCertificateNullError);

                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");

                if (null == atxUtilityType)
                    throw new System.Exception(EvmeZa.Resource.GetAtxUtilityNullError);

                atxUtility = System.Activator.CreateInstance(atxUtilityType);

                if (null == atxUtility)
                    throw new System.Exception(EvmeZa.Resource.GetAtxUtilityNullError);

                // The format is passed to the client as text, and the client reports success as a
                // boolean.
                var isSuccess = atxClient.GetCertFromPFXData(inputData.pfx, inputData.pfxPwd, inputData.certFormat.ToString());

                if (!isSuccess)
                {
                    // Client failures return the client's own message and code rather than the
                    // exception prefix.
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();

                    return false;
                }

                // Only index 0 is read, so any further certificates in the PFX are not returned.
                var certificate = atxClient.GetCertificateAt(0).ToString();

                // A format matching neither case leaves the certificate object unloaded.
                switch (inputData.certFormat)
                {
                    case CERT_FMT_HEX:
                        atxCert.HexCert = certificate;
                        break;

                    case CERT_FMT_BASE64:
                        atxCert.B64Cert = certificate;
                        break;
                }

                Newtonsoft.Json.Linq.JObject certInfoObj = new Newtonsoft.Json.Linq.JObject();
                certInfoObj = EvmeZa.TelroVo.GetCertificateInfos(atxCert, atxUtility, certInfoObj, certificate, inputData.certFormat);

                string certString = "";

                // For a format matching neither case, certString stays empty.
                switch (inputData.certFormat)
                {
                    case CERT_FMT_HEX:
                        certString = atxClient.HexStringToB64(certificate);
                        break;

                    case CERT_FMT_BASE64:
                        certString = certificate;
                        break;
                }

                certInfoObj.Add(new Newtonsoft.Json.Linq.JProperty(EvmeZa.MessageResource.Certificate.certificate.ToString(), certString));

                certtificateJArray.Add(certInfoObj);

                // On success the code is still taken from the client.
                code = atxClient.GetErrorCode();

                return true;
            }
            catch (System.Exception ex)
            {
                // The exception text is appended to a fixed prefix.
                message = EvmeZa.Resource.NancyError;
                message += ex.Message;
                
                return false;
            }
            finally
            {
                // Finalize runs only if the client was created, even after a failure further on.
                if (null != atxClient)
                    atxClient.Finalize();

                atxClient = null;
                atxCert = null;
                atxUtility = null;
            }
        }
    }
}
