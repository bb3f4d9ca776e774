/*
 * Encodes caller data with a password through two COM components that are found by ProgID and
 * created at run time. The utility component converts the input, and the client component encodes
 * it and reports its own error message and code. Outputs start empty with a default code. Any
 * exception becomes a false return with a prefixed message, and the client is finalized whenever
 * it was created.
 */
using BrameroDTO;
using NLog;
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// Encode binary data by password
        /// </summary>
        public static bool EncodeBinaryByPwd(EncodeBinaryByPwd inputData, out string envEncodedData, out string message, out string code)
        {
            // These are declared dynamic and outside the try so that finally can release them, and
            // their members bind at run time.
            dynamic atxClient = null;
            dynamic atxUtility = null;

            // Out parameters must be assigned before any return, including the one in catch.
            envEncodedData = "";
            message = "";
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

                var binaryData = atxUtility.BSTR_B64ToBin(inputData.data);
                // Convert.ToUInt32(true) is 1, so the last argument is "1". A null algorithm makes
                // .Value throw, which the catch turns into false.
                var isSuccess = atxClient.EncodeByPwd(binaryData, inputData.password, inputData.algorithm.Value, Convert.ToUInt32(true).ToString());

                // isSuccess is dynamic, so it must be convertible to bool; on failure the component's
                // own message and code are returned.
                if (!isSuccess)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    envEncodedData = atxClient.envEncodedData;
                    // The code is read on success too, so the caller gets the component's code
                    // instead of the default.
                    code = atxClient.GetErrorCode();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Here code keeps whatever value it held when the exception was thrown.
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
