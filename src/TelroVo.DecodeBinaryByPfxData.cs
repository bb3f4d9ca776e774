using System;

namespace EvmeZa
{
    /// <summary>
    /// Wraps the installed COM component, resolved by ProgID at run time, so this compiles without
    /// a reference and fails only when the component is not registered.
    /// </summary>
    partial class TelroVo
    {
        
        /// <summary>
        /// 解密PFX
        /// </summary>
        public static Boolean DecodeBinaryByPfxData(BrameroDTO.DecodeBinaryByPfxData inputData, out string envDecodedData, out string message, out string code)
        {
            Type t = null;
            dynamic _atxClientPkcs7 = null;

            Type u = null;
            dynamic _atxUtilityPkcs7 = null;
            envDecodedData = "";
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                t = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if(t == null) throw new Exception(Resource.GetAtxClientNullError);

                _atxClientPkcs7 = Activator.CreateInstance(t);
                if (_atxClientPkcs7 == null) throw new Exception(Resource.GetAtxClientNullError);

                u = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (u == null) throw new Exception(Resource.GetAtxUtilityNullError);

                _atxUtilityPkcs7 = Activator.CreateInstance(u);
                if (_atxUtilityPkcs7 == null) throw new Exception(Resource.GetAtxUtilityNullError);

                //解密
                var decode = _atxClientPkcs7.DecodeByPFXData(inputData.envData, inputData.pfx, inputData.pfxPwd, (1).ToString());
                // A false result returns the component's own message and code, leaving the decoded
                // data empty.
                if (!decode)
                {
                    message = _atxClientPkcs7.GetErrorMessage();
                    code = _atxClientPkcs7.GetErrorCode();
                    return false;
                }

                //轉成Base64
                envDecodedData = _atxUtilityPkcs7.BSTR_BinToB64(_atxClientPkcs7.envDecodedBinData);
                // On success the code still comes from the component rather than a fixed value.
                code = _atxClientPkcs7.GetErrorCode();
                //如果解密成功    
                return true;
            }
            catch (Exception e)
            {
                // Exceptions, including a missing component, keep the default code and prefix the
                // message with the error text.
                message = Resource.NancyError;
                message = message + e.Message;
                return false;
            }
            finally
            {
                // Only the client object is finalized; the utility object is just released to the
                // runtime.
                if (_atxClientPkcs7 != null) _atxClientPkcs7.Finalize();
                _atxClientPkcs7 = null;
                _atxUtilityPkcs7 = null;
            }
        }

    }
}
