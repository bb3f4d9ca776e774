/*
 * Writes binary data to a file through COM objects created by ProgID: a utility object turns the
 * input's hex or Base64 text into binary, and a client object performs the write and reports its
 * error text and code. Failures to create either object, or exceptions during the call, come back
 * as false with a message, and the finally block finalizes the client whenever it was created.
 */
using System;
using BrameroDTO;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool WriteFile(WriteBinaryFile inputData, out string message, out string code)
        {
            dynamic atxClient = null;
            dynamic atxUtility = null;
            message = string.Empty;
            // Code starts as the default and is overwritten only from the client's error code, so
            // an exception leaves it at the default.
            code = Resource.NancyCodeDefault;
            try
            {
                Type atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                Type atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                dynamic data = null;
                switch (inputData.fileFormat)
                {
                    case (int)InputFileFormat.HexString:
                        data = atxUtility.BSTR_HexStringToBin(inputData.data);
                        break;
                    case (int)InputFileFormat.Base64String:
                        data = atxUtility.BSTR_B64ToBin(inputData.data);
                        break;
                    // Any other format leaves data null, and that null is still passed to
                    // WriteFile.
                    default:
                        break;
                }
                dynamic result = atxClient.WriteFile(inputData.filePath, data);
                // Because result is dynamic, a return value that does not support ! throws at
                // runtime and is handled by the catch below.
                if (!result)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                // On success the code is still read from the client, so callers get the client's
                // code on both paths.
                code = atxClient.GetErrorCode();
                return true;

            }
            catch (Exception ex)
            {
                // The message is the NancyError prefix followed by the exception text.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
                atxUtility = null;
            }
        }
   
    }
}
