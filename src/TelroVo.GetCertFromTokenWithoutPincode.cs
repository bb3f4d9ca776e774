using BrameroDTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace EvmeZa
{


    partial class TelroVo
    {

        /// <summary>
        /// Reads every certificate on the token through the late-bound COM client without a PIN.
        /// Returns true only when the COM call succeeds and every certificate is converted; on
        /// false, message and code carry the COM error text, or the caught exception text with the
        /// default code.
        /// </summary>
        public static bool GetCertFromTokenWithoutPincode(GetCertFromTokenWithoutPincode inputData,
            out JArray certtificateJArray, out string message, out string code)
        {
           
            Type AtxClient = null;
            dynamic obj = null;
            Type AtxCertificateType = null;
            dynamic Certificate = null;
            Type AtxUtilityType = null;
            dynamic AtxUtility = null;
            bool result = false;
            certtificateJArray = new JArray();
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {

                AtxClient = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (AtxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                obj = Activator.CreateInstance(AtxClient);
                if (obj == null)
                    throw new Exception(Resource.GetAtxClientNullError);


                AtxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (AtxCertificateType == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);
                Certificate = Activator.CreateInstance(AtxCertificateType);
                if (Certificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);



                AtxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (AtxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                AtxUtility = Activator.CreateInstance(AtxUtilityType);
                if (AtxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

               
                // The slot is set only when the caller gives one; otherwise the COM object's own
                // slot is left as is.
                if (inputData.slot != null)
                {
                    obj.tokenSlot = inputData.slot.Value;
                }

                // certType, certNo and certFormat are read with .Value, so a null in any of them
                // throws and ends up in the catch as an error message.
                if (!obj.ServiceGetCertFromTokenWithoutPincode(inputData.pkcs11, inputData.certType.Value,
                        inputData.certNo.Value,inputData.certFormat.Value))
                {
                    message = obj.GetErrorMessage();
                    code = obj.GetErrorCode();
                    result = false;
                }
                else
                {
                    for (int i = 0; i < Convert.ToInt32(obj.certificatesLength); i++)
                    {

                        // The same Certificate COM object is reused for each entry, so its HexCert
                        // or B64Cert is overwritten before every GetCertificateInfos call.
                        var certificateData = obj.GetCertificateAt(i).ToString();

                        if (inputData.certFormat == CERT_FMT_HEX)
                            Certificate.HexCert = certificateData;

                        if (inputData.certFormat == CERT_FMT_BASE64)
                            Certificate.B64Cert = certificateData;

                        var jsonObject = new JObject();
                                               
                        jsonObject = GetCertificateInfos(Certificate, AtxUtility, jsonObject, certificateData,
                            inputData.certFormat);
                        var calcCert = "";
                        // The certificate is always returned in Base64: HEX input is converted,
                        // B64 input is passed through. For any other format calcCert stays empty.
                        switch (inputData.certFormat)
                        {
                            case CERT_FMT_HEX:
                                calcCert = obj.HexStringToB64(certificateData);
                                break;

                            case CERT_FMT_BASE64:
                                calcCert = certificateData;
                                break;
                        }

                        jsonObject.Add(new JProperty(MessageResource.Certificate.certificate.ToString(), calcCert));

                        certtificateJArray.Add(jsonObject);
                           

                    }

                    // On success, code still takes the COM component's error code.
                    code = obj.GetErrorCode();
                    result = true;
                }
            }
            catch (Exception exception)
            {
                message = Resource.NancyError;
                message = message + exception.Message;
                result = false;
            }
            finally
            {
                // Finalize runs on the client even after a failure, so the COM session is released
                // on every path.
                if (obj != null)
                    obj.Finalize();

                obj = null;
                Certificate = null;
                AtxUtility = null;
            }

            return result;
            
        }

    }
}
