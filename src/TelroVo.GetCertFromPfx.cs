/*
 * Loads a PFX file through late-bound objects created from ProgIDs and returns its first
 * certificate as one JSON object in a JArray. A client object opens the file and gives the
 * certificate text. A certificate object and a utility object are then passed to
 * GetCertificateInfos, which fills the JSON details. The client's error message and code are
 * copied out on failure, and the client is always finalized at the end.
 */
using System;
using Newtonsoft.Json.Linq;
using Nancy;
using BrameroDTO;
using Newtonsoft.Json;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool GetCertFromPfx(GetCertFromPfx inputData, out JArray certtificateJArray, out string message, out string code)
        {
            // All three outputs are set before the try, so every return path leaves them defined;
            // code keeps the default unless the client supplies one.
            certtificateJArray = new JArray();
            message = "";
            code = Resource.NancyCodeDefault;

            // Declared outside the try so the finally block can reach them.
            dynamic atxClient = null;
            dynamic atxCertificate = null;
            dynamic atxUtility = null;

            try
            {
                Type atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                // Each missing type or instance throws, and the catch below turns that into a
                // false result whose message is the NancyError text followed by the resource
                // error.
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                Type atxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (atxCertificateType == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                atxCertificate = Activator.CreateInstance(atxCertificateType);
                if (atxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                Type atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                // The format enum is passed to the client as its name string, not its numeric
                // value.
                dynamic result = atxClient.GetCertFromPFX(
                    inputData.pfxPath,
                    inputData.pfxPwd,
                    inputData.certFormat.ToString());

                if (!result)
                {
                    message = atxClient.GetErrorMessage(); //errorMessage
                    code = atxClient.GetErrorCode();//Errcode
                    return false;
                }
                else
                {
                    // Only index 0 is read, so the output array holds at most one certificate.
                    dynamic certificateAt = atxClient.GetCertificateAt(0).ToString();
                    // For a format that is neither hex nor base64, the certificate object is left
                    // unloaded and the certificate string below stays empty.
                    if (inputData.certFormat != null)
                    {
                        switch ((int)inputData.certFormat)
                        {
                            case CERT_FMT_HEX:
                                atxCertificate.HexCert = certificateAt;
                                break;
                            case CERT_FMT_BASE64:
                                atxCertificate.B64Cert = certificateAt;
                                break;
                        }
                    }

                    JObject participantJObj = new JObject();
                    // The returned object replaces the local one, so any properties
                    // GetCertificateInfos adds or rebuilds are kept.
                    participantJObj = GetCertificateInfos(
                        atxCertificate,
                        atxUtility,
                        participantJObj,
                        certificateAt,
                        inputData.certFormat);


                    string certificate = "";
                    if (inputData.certFormat != null)
                    {
                        switch ((int)inputData.certFormat)
                        {
                            case CERT_FMT_HEX:
                                // Hex text is converted by the client, while base64 text is used
                                // as it stands.
                                certificate = atxClient.HexStringToB64(certificateAt);
                                break;
                            case CERT_FMT_BASE64:
                                certificate = (string)certificateAt;
                                break;
                        }
                    }
                    participantJObj.Add(new JProperty(MessageResource.Certificate.certificate.ToString(), certificate));

                    certtificateJArray.Add(participantJObj);

                    // The client's code is reported on success as well as on failure.
                    code = atxClient.GetErrorCode();//Errcode
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // Only the client is finalized; the other two objects just lose their references.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
                atxCertificate = null;
                atxUtility = null;
            }
        }
    }
}
