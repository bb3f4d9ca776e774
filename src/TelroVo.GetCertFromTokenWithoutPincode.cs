/*
 * Reads certificates from a token without a PIN through three late-bound COM objects (client,
 * certificate and utility) created from ProgIDs, and returns them as a JSON array. The client
 * selects an optional slot and runs the read, then serves each certificate by index. Each
 * certificate goes through the shared certificate object and GetCertificateInfos, which builds its
 * JSON details, and a base64 copy is added to that object. A failed read copies the client's error
 * message and code; any exception sets the message to a resource prefix plus the exception text.
 * The client is finalized in every case.
 */
using BrameroDTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace EvmeZa
{


    partial class TelroVo
    {

        public static bool GetCertFromTokenWithoutPincode(GetCertFromTokenWithoutPincode inputData,
            out JArray certtificateJArray, out string message, out string code)
        {
           
            Type atxClientType = null;
            dynamic atxClient = null;
            Type AtxCertificateType = null;
            dynamic atxCertificate = null;
            Type AtxUtilityType = null;
            dynamic AtxUtility = null;
            bool result = false;
            // Outputs are set before the try, so the catch path still returns an array and the
            // default code.
            certtificateJArray = new JArray();
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {

                // The client is created first, so if a later object fails to load, the finally
                // block still finalizes it.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);


                AtxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (AtxCertificateType == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);
                atxCertificate = Activator.CreateInstance(AtxCertificateType);
                if (atxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);



                AtxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (AtxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                AtxUtility = Activator.CreateInstance(AtxUtilityType);
                if (AtxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

               
                // Without a slot, the client's own tokenSlot value is left unchanged.
                if (inputData.slot != null)
                {
                    atxClient.tokenSlot = inputData.slot.Value;
                }

                if (!atxClient.ServiceGetCertFromTokenWithoutPincode(inputData.pkcs11, inputData.certType.Value,
                        inputData.certNo.Value,inputData.certFormat.Value))
                {
                    // On failure, the message and code come from the client and the array stays
                    // empty.
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    result = false;
                }
                else
                {
                    // certificatesLength is read through dynamic on each pass, so a length of 2
                    // visits indexes 0 and 1.
                    for (int i = 0; i < Convert.ToInt32(atxClient.certificatesLength); i++)
                    {

                        // The same AtxCertificate COM object is reused for each entry, so its HexCert
                        // or B64Cert is overwritten before every GetCertificateInfos call.
                        var certificateData = atxClient.GetCertificateAt(i).ToString();

                        // Only hex and base64 set a property, so any other format leaves the
                        // certificate object holding the previous entry's data.
                        if (inputData.certFormat == CERT_FMT_HEX)
                            atxCertificate.HexCert = certificateData;

                        if (inputData.certFormat == CERT_FMT_BASE64)
                            atxCertificate.B64Cert = certificateData;

                        var jsonObject = new JObject();
                                               
                        jsonObject = GetCertificateInfos(atxCertificate, AtxUtility, jsonObject, certificateData,
                            inputData.certFormat);
                        var calcCert = "";
                        // Hex data is converted to base64 by the client, and base64 passes through
                        // unchanged, so the stored certificate is base64 in both cases. Any other
                        // format stores an empty string.
                        switch (inputData.certFormat)
                        {
                            case CERT_FMT_HEX:
                                calcCert = atxClient.HexStringToB64(certificateData);
                                break;

                            case CERT_FMT_BASE64:
                                calcCert = certificateData;
                                break;
                        }

                        jsonObject.Add(new JProperty(MessageResource.Certificate.certificate.ToString(), calcCert));

                        certtificateJArray.Add(jsonObject);
                           

                    }

                    // On success the code is still read from the client rather than left at the
                    // default.
                    code = atxClient.GetErrorCode();
                    result = true;
                }
            }
            catch (Exception exception)
            {
                // The code stays at its default here, and entries added before the exception
                // remain in the array.
                message = Resource.NancyError;
                message = message + exception.Message;
                result = false;
            }
            finally
            {
                // Only the client gets Finalize; the other two objects are just released.
                if (atxClient != null)
                    atxClient.Finalize();

                atxClient = null;
                atxCertificate = null;
                AtxUtility = null;
            }

            return result;
            
        }

    }
}
