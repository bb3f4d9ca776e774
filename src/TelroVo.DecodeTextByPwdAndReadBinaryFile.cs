/*
 * Decodes envelope data with a password and reads a file by calling a COM object resolved from the
 * ProgID "TelroVoAtx.AtxClient" through late-bound dynamic calls. Both methods follow the same
 * sequence: resolve the type, create a fresh instance, make one call, and read a result property
 * only on success. They then copy the object's error message and code into the out parameters. The
 * instance is finalized in every path, and no state is shared between calls.
 */
using System;
using BrameroDTO;
using Newtonsoft.Json;


namespace EvmeZa
{
    partial class TelroVo
    {
        #region [解码经二次加密的信封数据]

        /// <summary>
        /// 解码经二次加密的信封数据
        /// </summary>
        public static bool DecodeTextByPwd(DecodeTextByPwd inputData, out string envDecodedData, out string message, out string code)
        {
            Type aTXCOMType = null;
            dynamic aTXCOMInst = null;

            //初始化回传变量
            envDecodedData = "";
            message = "";
            // The code stays at this default only when an exception is caught; otherwise it is
            // overwritten with the COM object's own error code, on success as well as failure.
            code = Resource.NancyCodeDefault;

            try
            {
                aTXCOMType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                // A failed type lookup and a failed instantiation both throw the same resource
                // text, so both reach the catch block with an identical message.
                if (aTXCOMType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                aTXCOMInst = Activator.CreateInstance(aTXCOMType);

                if (aTXCOMInst == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // The call is bound at run time; the result must be usable as a bool in the test
                // below, otherwise the binder throws and the catch block handles it.
                var result = aTXCOMInst.DecodeByPwd(inputData.envData, inputData.password, (1).ToString());


                if (!result)
                {

                    message = aTXCOMInst.GetErrorMessage();
                    code = aTXCOMInst.GetErrorCode();
                    return false;
                }
                else
                {
                    // The decoded text is read from an object property that is meaningful only
                    // after a successful call.
                    envDecodedData = aTXCOMInst.envDecodedData;
                    code = aTXCOMInst.GetErrorCode();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A caught exception yields the resource prefix followed by the exception text,
                // for example prefix + "Access denied".
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                if (aTXCOMInst != null)
                    aTXCOMInst.Finalize();
                aTXCOMInst = null;
            }
        }
        #endregion



        #region [读取二进制文件]

        /// <summary>
        /// 读取二进制文件
        /// </summary>
        public static bool ReadFile(ReadBinaryFile inputData, out string fileContent, out string message, out string code)
        {
            Type aTXCOMType = null;
            dynamic aTXCOMInst = null;

            //初始化回传变量
            fileContent = "";
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                aTXCOMType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                if (aTXCOMType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                aTXCOMInst = Activator.CreateInstance(aTXCOMType);

                if (aTXCOMInst == null)
                    throw new Exception(Resource.GetAtxClientNullError);


                // The format is passed as text through ToString; the rest mirrors DecodeTextByPwd.
                var result = aTXCOMInst.ReadFile(inputData.filePath, inputData.fileFormat.ToString());

                if (!result)
                {
                    message = aTXCOMInst.GetErrorMessage();
                    code = aTXCOMInst.GetErrorCode();
                    return false;
                }
                else
                {
                    fileContent = aTXCOMInst.fileContent;
                    code = aTXCOMInst.GetErrorCode();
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
                // Finalize runs on success, failure and exception alike, releasing the instance
                // created above.
                if (aTXCOMInst != null)
                    aTXCOMInst.Finalize();
                aTXCOMInst = null;
            }

        }
        #endregion


    }
}
