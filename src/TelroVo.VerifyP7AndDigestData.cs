/*
 * Each method resolves a COM type by ProgID, creates an instance, calls it late-bound through
 * dynamic, and reports the outcome as a bool with out message and code values. A missing type or
 * instance is raised as an exception, and the catch block turns it into a message prefixed with
 * Resource.NancyError. VerifyP7 checks p7 data, and DigestData hashes data and encodes the digest.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool VerifyP7(BrameroDTO.VerifyP7 inputData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;

            message = "";
            // The code starts at the default, so a return from the catch block leaves it
            // unchanged.
            code = Resource.NancyCodeDefault;

            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null) { throw new Exception(Resource.GetAtxClientNullError); }

                atxClient = Activator.CreateInstance(atxClientType);

                if (atxClient == null) { throw new Exception(Resource.GetAtxClientNullError); }

                // If isVerifyCert is null, Value throws InvalidOperationException, which the catch
                // reports as a message; p7Format is passed as its string form.
                if (!atxClient.VerifyP7(inputData.p7, inputData.isVerifyCert.Value, inputData.rootCert, inputData.p7Format.ToString()))
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();

                    return false;
                }

                // Even on success, code is taken from the client's error code rather than a fixed
                // value.
                code = atxClient.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message += ex.Message;

                return false;
            }
            finally
            {
                if (atxClient != null)
                {
                    // Finalize runs in finally, so the client is released on every path once it
                    // was created.
                    atxClient.Finalize();
                }
                atxClient = null;
            }

            
        }


        public static bool DigestData(BrameroDTO.DigestData inputData, out string hashValue, out string message, out string code)
        {
            Type atxUtilityType = null;
            dynamic atxUtility = null;

            hashValue = "";
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null) { throw new Exception(Resource.GetAtxUtilityNullError); }

                atxUtility = Activator.CreateInstance(atxUtilityType);

                if (atxUtility == null) { throw new Exception(Resource.GetAtxUtilityNullError); }

                dynamic digest = atxUtility.DigestData(inputData.data, (int)inputData.algorithm);


                // A hashFormat of 0 gives hex and 1 gives Base64; any other value leaves hashValue
                // empty while still returning true.
                switch (inputData.hashFormat)
                {
                    case 0: hashValue = atxUtility.BSTR_BinToHexString(digest); break;
                    case 1: hashValue = atxUtility.BSTR_BinToB64(digest); break;
                    default: break;
                }

                code = Resource.Atx_DEFAULT;
                return true;
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message += ex.Message;

                return false;
            }
            finally
            {
                atxUtility = null;
            }    
          
        }
    }
}
