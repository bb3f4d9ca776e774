/*
 * Decodes a password-protected binary payload through COM objects found by ProgID and returns the
 * result as Base64 text. A client object does the decoding, and a utility object turns its binary
 * output into Base64. Any failure to create either object, or a failed decode, returns false with
 * a message and code. The finally block finalizes the client on success, failure and exception
 * paths.
 */
using BrameroDTO;
using NLog;
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        #region 公共方法
        /// <summary>
        /// 调用环境软件 DLL DecodeBinaryByPwd 接口
        /// </summary>
        /// <param name="inputData">环境软件 DecodeBinaryByPwd 接口参数对象</param>
        /// <returns></returns>
        public static bool DecodeBinaryByPwd(DecodeBinaryByPwd inputData, out string envDecodedData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            Type atxUtilityType = null;
            dynamic atxUtility = null;
            envDecodedData = "";
            message = "";
            // The catch block never sets code, so exception paths return this default.
            code = Resource.NancyCodeDefault;
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null) { throw new Exception(Resource.GetAtxClientNullError); }
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null) { throw new Exception(Resource.GetAtxClientNullError); }
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null) { throw new Exception(Resource.GetAtxUtilityNullError); }
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null) { throw new Exception(Resource.GetAtxUtilityNullError); }
                // The flag is passed as the string "1", not as a number.
                var isSuccess = atxClient.DecodeByPwd(inputData.envData, inputData.password, 1.ToString());
                if (!isSuccess)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                // The Base64 conversion runs only after a successful decode, and reads the
                // client's binary output property.
                envDecodedData = atxUtility.BSTR_BinToB64(atxClient.envDecodedBinData);
                code = atxClient.GetErrorCode();
                return true;
            }
            catch (Exception e)
            {
                // The exception text follows the resource prefix, so callers get both.
                message = Resource.NancyError;
                message += e.Message;
                return false;
            }
            finally
            {
                if (atxClient != null)
                {
                    // Only the client is finalized; the utility object is just dereferenced.
                    atxClient.Finalize();
                }
                atxClient = null;
                atxUtility = null;
            }
        }
        #endregion
    }
}
