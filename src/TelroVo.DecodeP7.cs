/*
 * Decodes P7 data through two late-bound COM components found by ProgID, returning the content and
 * each embedded certificate as a Base64 string. The client component decodes the data and exposes
 * the content and certificates. The utility component turns each certificate's hex string into
 * Base64. Component failures come back as its own message and code, while exceptions come back as
 * a prefixed message. The finally block finalizes the client on every exit once it has been
 * created.
 */
using Newtonsoft.Json.Linq;
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// DecodeP7AtxClientInformation
        /// 取出P7內的憑證資訊
        /// </summary>
        /// <param name="inputData"></param>
        /// <param name="content"></param>
        /// <param name="certtificateJArray"></param>
        /// <param name="message"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool DecodeP7(BrameroDTO.DecodeP7 inputData, out string content, out JArray certtificateJArray, out string message, out string code)
        {
            // Declared outside the try so the finally block can still reach them after an
            // exception.
            Type atxClientComType = null;
            dynamic atxClientCom = null;

            Type atxUtilityComType = null;
            dynamic atxUtilityCom = null;

            content = "";
            certtificateJArray = new JArray();
            message = "";
            // The default code stays if an exception occurs before the component supplies one.
            code = Resource.NancyCodeDefault;
            try
            {
                #region 載入元件
                // A null type means the ProgID could not be resolved; the throw is caught below
                // and returns false.
                atxClientComType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientComType == null) throw new Exception(Resource.GetAtxClientNullError);
                atxClientCom = Activator.CreateInstance(atxClientComType);
                if (atxClientCom == null) throw new Exception(Resource.GetAtxClientNullError);

                atxUtilityComType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityComType == null) throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtilityCom = Activator.CreateInstance(atxUtilityComType);
                if (atxUtilityCom == null) throw new Exception(Resource.GetAtxUtilityNullError);
                #endregion

                // The code page is set before decoding, and its presence also decides which
                // content property is read.
                if (inputData.codePage.HasValue)
                    atxClientCom.codepage = (int)inputData.codePage;
                dynamic isSuccess = atxClientCom.DecodeP7(inputData.p7, inputData.p7Format.ToString());
                #region 執行
                if (!isSuccess)
                {
                    // A decode failure returns the component's own message and code, not the
                    // Resource prefix.
                    message = atxClientCom.GetErrorMessage();
                    code = atxClientCom.GetErrorCode();
                    return false;
                }
                #region 取出 原文 & 轉成內碼明文格式
                // When a code page is given the wide-character form of the content in that code page is
                // returned, otherwise the raw content.
                if (!inputData.codePage.HasValue)
                {
                    content = atxClientCom.content;
                }
                else {
                    content = atxClientCom.contentToWideChar;
                }
                #endregion
                #region 解讀簽章憑證
                // The length is re-read and converted each pass; a length of 2 reads indices 0 and
                // 1 in order.
                for (int certificatesIndex = 0; certificatesIndex < Convert.ToInt32(atxClientCom.certificatesLength); certificatesIndex++)
                {
                    certtificateJArray.Add(new JValue(atxUtilityCom.HexStringToB64(atxClientCom.GetCertificateAt(certificatesIndex)).ToString()));
                }
                #endregion
                // Even on success the code is taken from the component.
                code = atxClientCom.GetErrorCode();
                #endregion
                return true;
            }
            catch (Exception ex)
            {
                // The exception text is appended to the fixed prefix, and the code keeps its value
                // from before the exception.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // Only the client is finalized; the utility reference is just dropped.
                if (atxClientCom != null) atxClientCom.Finalize();
                atxClientCom = null;
                atxUtilityCom = null;
            }
        }
    }
}
