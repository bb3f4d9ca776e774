/*
 * Two static entry points wrap late-bound COM components created by ProgID. Both create the
 * objects, check each one and then drive them through `dynamic` calls. DecodeCertificate loads a
 * hex or Base64 certificate into a certificate object and hands it, with a utility object, to
 * GetCertificateInfos to build a JSON result. EncodeBinaryByCert turns Base64 input into binary
 * with the utility object, then encrypts it for the given certificate list with a client object
 * and returns the envelope text. Each method returns a success flag and always sets its message
 * and code out parameters, including when an exception is caught.
 */
using BrameroDTO;
using Nancy;
using System;
using Newtonsoft.Json.Linq;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// 读取證書資料
        /// </summary>
        /// <param name="inputData">Nanacy傳入資料</param>
        /// <param name="certInfoObject">回傳JSON格式字串</param>
        /// <param name="message">回傳中文錯誤訊息</param>
        /// <param name="code">回傳英文錯誤訊息代碼</param>
        /// <returns></returns>
        public static bool DecodeCertificate(DecodeCertificate inputData, out JObject certInfoObject, out string message, out string code)
        {
            // These are declared before the try block so the finally block can clear them whatever
            // path is taken.
            Type atxCertificateType = null;
            dynamic atxCertificate = null;
            Type atxUtilityType = null;
            dynamic atxUtility = null;

            // Out parameters are set before the try, so a failure still returns an empty JSON
            // object, an empty message and the default code.
            certInfoObject = new JObject();
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                //一.初始化設定
                //A. 建立AtxCertificate介面
                atxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                // Both the type lookup and the created instance are checked, and either being null
                // becomes an exception handled by the catch below.
                if (atxCertificateType == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);
                atxCertificate = Activator.CreateInstance(atxCertificateType);

                if (atxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                //B. 建立AtxUtility介面
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }

                //C. 輸入憑證資料 (注意: GCA提供的ActiveX元件，其CCC編碼處理為hex編碼，及base64編碼)
                switch (inputData.certFormat)
                {
                    // Only these two formats load a certificate; any other certFormat value sets
                    // neither property before GetCertificateInfos runs.
                    case CERT_FMT_HEX:
                        atxCertificate.HexCert = inputData.cert;
                        break;
                    case CERT_FMT_BASE64:
                        atxCertificate.B64Cert = inputData.cert;
                        break;
                }

                //三.證書基本資料解析
                certInfoObject = GetCertificateInfos(atxCertificate, atxUtility, certInfoObject, inputData.cert, inputData.certFormat);

                // The code changes to Atx_DEFAULT only on success; any caught failure leaves
                // NancyCodeDefault.
                code = Resource.Atx_DEFAULT;
                return true;
            }
            catch (Exception ex)
            {
                // The caught exception's text is appended to the NancyError prefix, so callers get
                // one combined message.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // These references are only dropped; no Finalize call is made on these two objects
                // here.
                atxCertificate = null;
                atxUtility = null;
            }
        }

        /// <summary>
        /// 進行資料加密
        /// </summary>
        /// <param name="inputData">Nanacy傳入資料</param>
        /// <param name="envEncodedData">回傳加密後資料</param>
        /// <param name="message">回傳中文錯誤訊息</param>
        /// <param name="code">回傳英文錯誤訊息代碼</param>
        /// <returns></returns>
        public static bool EncodeBinaryByCert(EncodeBinaryByCert inputData, out string envEncodedData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            Type atxUtilityType = null;
            dynamic atxUtility = null;
            // As in DecodeCertificate, every out parameter has a value before any step can throw.
            message = "";
            code = Resource.NancyCodeDefault;
            envEncodedData = "";

            try
            {
                //一.初始化設定
                //A. 建立AtxClient介面
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }

                //B. 建立AtxUtility介面
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }

                //二.原文Base64編碼
                //限制:ActiveX元件，支援Base64編碼處理，二進資料進行編碼或解碼
                dynamic bOriData = atxUtility.BSTR_B64ToBin(inputData.data);
                
                //三.原文加密
                dynamic isSuccess = atxClient.EncodeByCert(bOriData, inputData.certList, "1", 1);
                // isSuccess is dynamic, so the negation is resolved at run time from whatever
                // EncodeByCert returned.
                if (!isSuccess)
                {
                    // On a reported failure, the message and code come from the component itself
                    // rather than from the NancyError prefix.
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }

                // The envelope is read from a property after a successful call, and the code is
                // also taken from the component on success.
                envEncodedData = atxClient.envEncodedData;
                code = atxClient.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                // Failed lookups, failed creations and errors raised by any dynamic call in the
                // try block all end here.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // Finalize is called only when a client object was created, and an exception it
                // throws is not handled by the catch above.
                if (atxClient != null)
                {
                    atxClient.Finalize();
                }
                atxClient = null;
                atxUtility = null;
            }
        }
    }
}
