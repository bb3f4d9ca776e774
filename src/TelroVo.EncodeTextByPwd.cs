/*
 * Creates two COM objects by ProgID, encodes the input data with a password through the client
 * object, and reports the outcome through out parameters. When a code page is given, the utility
 * object first converts the text, and the converted value goes to the same encode call. On success
 * envEncodedData holds the client's result. On failure message and code come from the client, or
 * from the exception with the default code.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool EncodeTextByPwd(BrameroDTO.EncodeTextByPwd inputData, out string envEncodedData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            Type atxUtilityType = null;
            dynamic atxUtility = null;
            envEncodedData = "";
            message = "";
            // Code starts at the default, so an exception thrown before the client reports leaves
            // this value in place.
            code = Resource.NancyCodeDefault;
            try
            {
                // A null type means the ProgID could not be resolved, and it raises the same error
                // as a failed instance.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null) throw new Exception(Resource.GetAtxClientNullError);
               
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null) throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null) throw new Exception(Resource.GetAtxUtilityNullError);


                bool isSuccess = false;
                // A null algorithm makes algorithm.Value throw in either branch, so the catch
                // block handles it.
                if (!inputData.codePage.HasValue) //기존 메소드 사용
                {
                    isSuccess = atxClient.EncodeByPwd(inputData.data, inputData.password, inputData.algorithm.Value, "1");
                }
                else
                {
                    // The code page is set on the utility before the conversion call that uses the
                    // same object.
                    atxUtility.codePage = inputData.codePage.Value;
                    dynamic convertString = atxUtility.BSTR_WideCharToMultiByte(inputData.data); //기존 데이터 codePage에 따라서 인코딩 변환
                    isSuccess = atxClient.EncodeByPwd(convertString, inputData.password, inputData.algorithm.Value, "1"); //기존 메소드에 변환된 데이터 전송
                }
                if (isSuccess == false)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    envEncodedData = atxClient.envEncodedData;
                    // The error code is read even on success, so callers get the client's code in
                    // both outcomes.
                    code = atxClient.GetErrorCode();
                    return true;
                }

            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                // The exception text is appended after the resource prefix.
                message += ex.Message;
                return false;
            }
            finally
            {
                // Only the client is finalized. The utility reference is just cleared.
                if (atxClient != null) atxClient.Finalize();
                atxClient = null;
                atxUtility = null;
            }
        }
    }
}
