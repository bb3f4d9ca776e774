using BrameroDTO;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>  
        /// method for getting certificates from token  
        /// </summary>  
        /// <param name="inputData"> Token parameters (slot, PKCS#11 library, PIN, certificate type, number and format) </param>  
        /// <param name="certtificateJArray"> JSON array of certificates </param>  
        /// <param name="message"> Error message </param> 
        /// <param name="code"> Error code </param> 
        /// <returns> true if the certificates were read </returns>  
        public static bool GetCertFromToken(GetCertFromToken inputData, out JArray certtificateJArray, out string message, out string code)
        {
            // initialize token object 
            Type atxclientType = null;
            // The COM objects are late-bound through dynamic, so member names and argument types
            // are only checked at run time.
            dynamic atxclientObject = null;

            // initialize certificate object 
            Type atxcertificateType = null;
            dynamic atxcertificateObject = null;

            // initialize utility object 
            Type atxutilityType = null;
            dynamic atxutilityObject = null;
            bool processInfoResult = false;

            // initialize out references 
            certtificateJArray = new JArray();
            message = "";
            // The default code is kept if an exception is thrown before the component reports its
            // own code.
            code = Resource.NancyCodeDefault;

            try
            {
                // creating token object
                atxclientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                // validate token initialized 
                if (atxclientType == null)
                {
                    // throw exceptions if token object initialize fail 
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                else
                {
                    // GetTypeFromProgID returns null when the ProgID is not registered; instance
                    // creation is checked separately.
                    atxclientObject = Activator.CreateInstance(atxclientType);

                    // validate token object created 
                    if (atxclientObject == null)
                    {
                        throw new Exception(Resource.GetAtxClientNullError);
                    }
                }

                // creating certifcate object
                atxcertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");

                // validate certifcate initialized 
                if (atxcertificateType == null)
                {
                    // throw exceptions if certifcate object initialize fail 
                    throw new Exception(Resource.GetAtxCertificateNullError);
                }
                else
                {
                    atxcertificateObject = Activator.CreateInstance(atxcertificateType);

                    // validate certiciate object created 
                    if (atxcertificateObject == null)
                    {
                        throw new Exception(Resource.GetAtxCertificateNullError);
                    }
                }

                // creating utility object 
                atxutilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");

                // validate utility initialized 
                if (atxutilityType == null)
                {
                    // throw exceptions if utility object initialize fail 
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                else
                {
                    atxutilityObject = Activator.CreateInstance(atxutilityType);

                    // validate utility object created 
                    if (atxutilityObject == null)
                    {
                        throw new Exception(Resource.GetAtxUtilityNullError);
                    }
                }

                // token parameters 
                // set token usb slot 
                if (inputData.slot != null)
                {
                    // A null slot leaves the component's tokenSlot value unchanged.
                    atxclientObject.tokenSlot = (int)inputData.slot;
                }

                // token get certificate 
                // input format 0 1 
                // output success true false 
                processInfoResult = atxclientObject.ServiceGetCertFromToken(inputData.pkcs11, inputData.pincode, (int)inputData.certType, (int)inputData.certNo, (int)inputData.certFormat);
                if (!processInfoResult)
                {
                    // On a reported failure the component's own message and code are returned, not
                    // the Resource texts.
                    message = atxclientObject.GetErrorMessage();
                    code = atxclientObject.GetErrorCode();
                    return false;
                }

                // loops each certificates found 

                for (int i = 0; i < Convert.ToInt32(atxclientObject.certificatesLength); i++)
                {
                    // The same certificate object is reused for every entry, so its HexCert or
                    // B64Cert must be set before each info call.
                    dynamic cert = atxclientObject.GetCertificateAt(i).ToString();

                    // set certificate hex string or base 64 
                    if (inputData.certFormat != null)
                        switch ((int)inputData.certFormat)
                        {
                            case CERT_FMT_HEX:
                                atxcertificateObject.HexCert = cert;
                                break;
                            case CERT_FMT_BASE64:
                                atxcertificateObject.B64Cert = cert;
                                break;
                            // Any other format sets neither property, so the certificate object
                            // keeps the value from the previous entry.
                            default: break;
                        }

                    JObject certificateJson = new JObject();

                    // get certificate information 
                    // input format 0 1 
                    certificateJson = GetCertificateInfos(atxcertificateObject, atxutilityObject, certificateJson, cert, inputData.certFormat);

                    // obtain hex string to base64 
                    string certificate = "";
                    switch (inputData.certFormat)
                    {
                        // Format 0 is hex and is converted to base64, so the certificate field is
                        // always base64 for formats 0 and 1.
                        case CERT_FMT_HEX:
                            certificate = atxclientObject.HexStringToB64(cert);
                            break;
                        case CERT_FMT_BASE64:
                            certificate = cert;
                            break;
                        // Any other format leaves the certificate field as an empty string.
                        default: break;
                    }

                    // append certificate 
                    certificateJson.Add(new JProperty(MessageResource.Certificate.certificate.ToString(), certificate));
                    certtificateJArray.Add(certificateJson);
                }


                // final token object setting 
                code = atxclientObject.GetErrorCode();
                // code is set from the component even on success; message stays empty.
                return true;
            }
            catch (Exception e)
            {
                // A failure in any step, including creating the COM objects, is reported as the
                // Resource prefix followed by the exception text.
                message = Resource.NancyError;
                message += e.Message;

                return false;
            }
            finally
            {
                if (atxclientObject != null)
                {
                    // Finalize is called on the client object whether the read succeeded, failed
                    // or threw; the other two objects are only released.
                    atxclientObject.Finalize();
                }
                atxclientObject = null;
                atxcertificateObject = null;
                atxutilityObject = null;
            }
        }
    }
}
