/*
 * Appends a P7 signature made from a PFX file to existing P7 data by driving three late-bound
 * objects created from ProgIDs. The client object signs, the utility object turns the returned
 * certificate bytes into Base64, and the certificate object is loaded with that Base64 so
 * GetCertificateInfos can fill the JObject. Failures are reported as false with message and code
 * set rather than thrown.
 */
using System;

namespace EvmeZa
{
    using BrameroDTO;
    using Nancy;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    internal partial class TelroVo
    {
        /// <summary>
        /// 使用PFX证书追加P7签名
        /// </summary>
        public static bool AddP7SignedDataByPfx(AddP7SignedDataByPfx inputData, out string p7SignedData, out string certificate, out JObject certInfoObject, out string message, out string code)
        {
            // Typed dynamic so members resolve at runtime, and declared outside the try so the
            // finally block can release them.
            dynamic atxClient = null;
            dynamic atxCertificate = null;
            dynamic atxUtility = null;
            p7SignedData = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            // The catch block never changes code, so an exception returns with this default code.
            code = Resource.NancyCodeDefault;
            try
            {
                //申明服务对象
                Type atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                // A missing type and a failed instance both end in the same resource error, which
                // the catch turns into a message.
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType); //创建实例
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                //申明服务对象
                Type atxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (atxCertificateType == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);
                atxCertificate = Activator.CreateInstance(atxCertificateType); //创建实例
                if (atxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                //申明服务对象
                Type atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(atxUtilityType); //创建实例
                if (atxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                //设置签名算法
                atxClient.RSASignAlg(inputData.signAlg.Value);

                var isSuccess = atxClient.ServiceAddP7SignedDataByPfx(inputData.pfxPath, inputData.pfxPwd, inputData.oldP7, inputData.oldP7Format.Value, inputData.newP7Format.Value);
                // On failure the outputs keep their empty defaults; only message and code come
                // from the client.
                if (!isSuccess)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    p7SignedData = atxClient.p7SignedData;
                    // The same Base64 string is returned, set on the certificate object, and
                    // passed with CERT_FMT_BASE64, so all three agree on format.
                    certificate = atxUtility.BSTR_BinToB64(atxClient.certificates);
                    atxCertificate.B64Cert = certificate;
                    certInfoObject = TelroVo.GetCertificateInfos(atxCertificate, atxUtility, certInfoObject, certificate, CERT_FMT_BASE64);
                    code = atxClient.GetErrorCode();
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                // Only the client gets Finalize; the other two references are just cleared.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
                atxCertificate = null;
                atxUtility = null;
            }
        }
    }
}
