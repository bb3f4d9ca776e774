/*
 * Builds a list of certificate handles by loading a client type by ProgID and asking it to
 * enumerate certificates for a PKCS#11 module and key usage. An optional slot is set on the client
 * first. Each returned certificate is parsed, and the ones whose basic constraints mark them as a
 * CA are skipped. The rest are returned with a handle number and subject. The client is finalized
 * on every exit path.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography.X509Certificates;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool GetHandleInfo(BrameroDTO.GetHandleInfo inputData, out JArray certHandlerInfoArray, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            bool serviceGetHandleInfo = false;

            certHandlerInfoArray = new JArray();
            message = "";
            // Exceptions never overwrite this, so a failure caught below returns with this default
            // code.
            code = Resource.NancyCodeDefault;

            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                atxClient = Activator.CreateInstance(atxClientType);

                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // This is an exact, case-sensitive match, and it rejects this module before any
                // service call.
                if (inputData.pkcs11.Equals("HCAPKCS11.dll"))
                {
                    message = Resource.NotSupportHCAMessage;
                    code = atxClient.GetErrorCode();
                    return false;
                }

                if (inputData.slot == null)
                    serviceGetHandleInfo = atxClient.ServiceGetHandleInfo(inputData.pkcs11, (int)inputData.keyUsage);
                else
                {
                    // The slot must be set before ServiceGetHandleInfo runs, so the call uses it;
                    // a null slot leaves the client's own setting.
                    atxClient.tokenSlot = (int)inputData.slot;
                    serviceGetHandleInfo = atxClient.ServiceGetHandleInfo(inputData.pkcs11, (int)inputData.keyUsage);
                }

                if (!serviceGetHandleInfo)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }

                object[] handleArray = atxClient.certificates;

                // Counts only non-CA certificates, so handleNo is the position in the output, not
                // i: for [CA, end, end], i=1,2 get handleNo 0,1.
                int index = 0;

                for (int i = 0; i < handleArray.Length; i++)
                {
                    JObject handleOne = new JObject();

                    byte[] cert = BrameroUtility.ObjectToByte(atxClient.GetCertificateAt(i));
                    X509Certificate2 x509 = new X509Certificate2(cert);

                    bool isCA = false;

                    foreach (X509Extension extension in x509.Extensions)
                    {
                        if (extension.Oid.Value.Equals("2.5.29.19"))
                        {
                            var basicConstraints = (X509BasicConstraintsExtension)extension;
                            isCA = basicConstraints.CertificateAuthority;
                        }
                    }

                    if (!isCA)
                    {
                        handleOne.Add(new JProperty(MessageResource.Schema.handleNo.ToString(), index));
                        handleOne.Add(new JProperty(MessageResource.Certificate.subject.ToString(), x509.Subject));

                        certHandlerInfoArray.Add(handleOne);
                        index++;
                    }
                }

                code = atxClient.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                // Entries already added to certHandlerInfoArray remain when a later certificate
                // fails.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // Runs after the early returns too, so every created client is finalized.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
            }
        }
    }
}
