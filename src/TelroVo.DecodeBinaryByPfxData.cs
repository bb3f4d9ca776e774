/*
 * Decrypts PFX-protected envelope data through two late-bound COM objects that are created from
 * ProgIDs, and returns the decrypted bytes as Base64. Both objects are created before any
 * decryption starts, and a null type or instance ends the call. Results, error text and error
 * codes go back to the caller only through the out parameters.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        
        /// <summary>
        /// 解密PFX
        /// </summary>
        public static Boolean DecodeBinaryByPfxData(BrameroDTO.DecodeBinaryByPfxData inputData, out string envDecodedData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;

            Type atxUtilityType = null;
            dynamic atxUtility = null;
            envDecodedData = "";
            message = "";
            // All out values are set before the try block, so every return path leaves them
            // assigned. When an exception is caught, code keeps this default.
            code = Resource.NancyCodeDefault;
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if(atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);

                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null) throw new Exception(Resource.GetAtxClientNullError);

                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null) throw new Exception(Resource.GetAtxUtilityNullError);

                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null) throw new Exception(Resource.GetAtxUtilityNullError);

                //解密
                var decode = atxClient.DecodeByPFXData(inputData.envData, inputData.pfx, inputData.pfxPwd, (1).ToString());
                // On failure, the client's own error message and code are returned instead of
                // throwing.
                if (!decode)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }

                //轉成Base64
                envDecodedData = atxUtility.BSTR_BinToB64(atxClient.envDecodedBinData);
                // The client's code is read on success too.
                code = atxClient.GetErrorCode();
                //如果解密成功    
                return true;
            }
            catch (Exception e)
            {
                message = Resource.NancyError;
                message = message + e.Message;
                return false;
            }
            finally
            {
                // Only the client object gets Finalize.
                if (atxClient != null) atxClient.Finalize();
                atxClient = null;
                atxUtility = null;
            }
        }

    }
}
