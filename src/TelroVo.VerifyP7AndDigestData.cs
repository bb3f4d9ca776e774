using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// Checks a signed message through the installed COM component; returns true only when the
        /// component accepts it, and reports failures through message and code instead of throwing.
        /// </summary>
        public static bool VerifyP7(BrameroDTO.VerifyP7 inputData, out string message, out string code)
        {
            Type oType = null;
            dynamic oObj = null;

            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                oType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (oType == null) { throw new Exception(Resource.GetAtxClientNullError); }

                oObj = Activator.CreateInstance(oType);

                if (oObj == null) { throw new Exception(Resource.GetAtxClientNullError); }

                // isVerifyCert must be set, because reading .Value on a null nullable throws,
                // which lands in the catch with the default code.
                if (!oObj.VerifyP7(inputData.p7, inputData.isVerifyCert.Value, inputData.rootCert, inputData.p7Format.ToString()))
                {
                    message = oObj.GetErrorMessage();
                    code = oObj.GetErrorCode();

                    return false;
                }

                // On success the code still comes from the component, so callers see its own
                // success code.
                code = oObj.GetErrorCode();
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
                // The component is released in finally so it is finalized even when verification
                // throws.
                if (oObj != null)
                {
                    oObj.Finalize();
                }
                oObj = null;
            }

            
        }


        public static bool DigestData(BrameroDTO.DigestData inputData, out string hashValue, out string message, out string code)
        {
            Type oType = null;
            dynamic oObj = null;

            hashValue = "";
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                oType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (oType == null) { throw new Exception(Resource.GetAtxUtilityNullError); }

                oObj = Activator.CreateInstance(oType);

                if (oObj == null) { throw new Exception(Resource.GetAtxUtilityNullError); }

                dynamic myAlog = oObj.DigestData(inputData.data, (int)inputData.algorithm);


                // Only formats 0 (hex) and 1 (Base64) produce text; any other value still returns
                // true with an empty hashValue.
                switch (inputData.hashFormat)
                {
                    case 0: hashValue = oObj.BSTR_BinToHexString(myAlog); break;
                    case 1: hashValue = oObj.BSTR_BinToB64(myAlog); break;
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
                oObj = null;
            }    
          
        }
    }
}
