using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// Returns true only when the component reports success; on failure, message carries the
        /// component's text or a general error prefix plus the exception text, and code keeps the
        /// default unless the component supplied one.
        /// </summary>
        public static bool EncodeTextByPwd(BrameroDTO.EncodeTextByPwd inputData, out string envEncodedData, out string message, out string code)
        {
            Type objClient = null;
            dynamic objC = null;
            Type objUtility = null;
            dynamic objU = null;
            envEncodedData = "";
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                // The component is resolved by ProgID at run time, so a missing registration
                // surfaces as a null type and is turned into the general error path.
                objClient = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (objClient == null) throw new Exception(Resource.GetAtxClientNullError);
                objC = Activator.CreateInstance(objClient);
                if (objC == null) throw new Exception(Resource.GetAtxClientNullError);
               
                objUtility = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (objUtility == null) throw new Exception(Resource.GetAtxUtilityNullError);
                objU = Activator.CreateInstance(objUtility);
                if (objU == null) throw new Exception(Resource.GetAtxUtilityNullError);


                bool re = false;
                if (!inputData.codePage.HasValue) //기존 메소드 사용
                {
                    re = objC.EncodeByPwd(inputData.data, inputData.password, inputData.algorithm.Value, "1");
                }
                else
                {
                    // The code page must be set on the utility object before conversion, because
                    // the conversion call reads it.
                    objU.codePage = inputData.codePage.Value;
                    dynamic convertString = objU.BSTR_WideCharToMultiByte(inputData.data); //기존 데이터 codePage에 따라서 인코딩 변환
                    re = objC.EncodeByPwd(convertString, inputData.password, inputData.algorithm.Value, "1"); //기존 메소드에 변환된 데이터 전송
                }
                if (re == false)
                {
                    message = objC.GetErrorMessage();
                    code = objC.GetErrorCode();
                    return false;
                }
                else
                {
                    envEncodedData = objC.envEncodedData;
                    code = objC.GetErrorCode();
                    return true;
                }

            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit, including thrown errors, so the client object is finalized
                // whenever it was created.
                if (objC != null) objC.Finalize();
                objC = null;
                objU = null;
            }
        }
    }
}
