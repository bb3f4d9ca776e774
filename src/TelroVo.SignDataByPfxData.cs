/*
 * Signs data with a private key held in a PFX blob by driving three late-bound COM objects, each
 * created from its ProgID. The client object gets the signing algorithm and then does the signing.
 * On failure its error message and code are returned. On success the utility object converts the
 * returned binary certificate to base64. That base64 text is loaded into the certificate object
 * and parsed by GetCertificateInfos. Any exception becomes a false result with a prefixed message.
 */
using BrameroDTO;
using Newtonsoft.Json.Linq;
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool SignDataByPfxData(SignDataByPfxData inputData, out string signature, out string certificate, out JObject certInfoObject, out string message, out string code)
        {
            Type TypeAtxClient = null;
            dynamic objAtxClient = null;

            Type TypeAtxCertificate = null;
            dynamic objAtxCertificate = null;

            Type TypeAtxUtility = null;
            dynamic objAtxUtility = null;

            // Every output is set first so that each return path leaves it assigned; code keeps
            // Resource.NancyCodeDefault unless the client reports one.
            signature = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                //實體化 AtxClient
                TypeAtxClient = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                // A ProgID that cannot be resolved, or an instance that cannot be created, becomes
                // an exception handled by the catch below.
                if (TypeAtxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                objAtxClient = Activator.CreateInstance(TypeAtxClient);
                if (objAtxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                //實體化 AtxCertificate
                TypeAtxCertificate = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (TypeAtxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);
                objAtxCertificate = Activator.CreateInstance(TypeAtxCertificate);
                if (objAtxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                //實體化 AtxUtility
                TypeAtxUtility = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (TypeAtxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                objAtxUtility = Activator.CreateInstance(TypeAtxUtility);
                if (objAtxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                //****簽章演算法****
                objAtxClient.RSASignAlg(inputData.signAlg.Value);

                //由私鍵的PFX與其密碼，產生一個電子簽章及該PFX內的公開憑證資訊
                dynamic isSuccess = objAtxClient.ServiceSignDataByPFXData(inputData.pfx, inputData.pfxPwd, inputData.ticket, inputData.sigFormat.Value);
                // Because isSuccess is dynamic, the negation is resolved at runtime, and a
                // non-boolean result would throw into the catch.
                if (!isSuccess)
                {
                    //取得錯誤原因
                    message = objAtxClient.GetErrorMessage();
                    //取得錯誤碼
                    code = objAtxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    signature = objAtxClient.signature;

                    //因為是binary格式資料，所以先轉base64格式
                    certificate = objAtxUtility.BSTR_BinToB64(objAtxClient.certificates);
                    // The certificate object must hold the base64 text before GetCertificateInfos
                    // reads it.
                    objAtxCertificate.B64Cert = certificate;

                    //解析公開憑證資訊
                    certInfoObject = GetCertificateInfos(objAtxCertificate, objAtxUtility, certInfoObject, certificate, CERT_FMT_BASE64);

                    // On success the code is still read from the client rather than left at the
                    // default.
                    code = objAtxClient.GetErrorCode();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // This also catches a null signAlg or sigFormat, whose Value throws; here code
                // keeps its default.
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                //釋放實體化物件
                if (objAtxClient != null)
                    objAtxClient.Finalize();
                // Only the client gets Finalize; the other two references are just dropped.
                objAtxClient = null;
                objAtxCertificate = null;
                objAtxUtility = null;
            }
        }
    }
}
