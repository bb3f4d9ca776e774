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
            dynamic std = null;
            dynamic stu = null;
            dynamic stul = null;
            // Every output is set before any COM call, so each return path hands back defined
            // values even when creation fails.
            p7SignedData = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                //申明服务对象
                Type type = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (type == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                std = Activator.CreateInstance(type); //创建实例
                if (std == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                //申明服务对象
                Type type1 = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (type1 == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);
                stu = Activator.CreateInstance(type1); //创建实例
                if (stu == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                //申明服务对象
                Type type2 = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (type2 == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                stul = Activator.CreateInstance(type2); //创建实例
                if (stul == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                //设置签名算法
                std.RSASignAlg(inputData.signAlg.Value);

                // Adds a further signature to the existing message oldP7 using the PFX file and
                // password; the two format values say how the input is read and how the result is
                // encoded.
                var code_SignP7 = std.ServiceAddP7SignedDataByPfx(inputData.pfxPath, inputData.pfxPwd, inputData.oldP7, inputData.oldP7Format.Value, inputData.newP7Format.Value);
                if (!code_SignP7)
                {
                    message = std.GetErrorMessage();
                    code = std.GetErrorCode();
                    return false;
                }
                else
                {
                    p7SignedData = std.p7SignedData;
                    // The signer certificate comes back as binary, so it is turned into Base64
                    // before being returned and parsed.
                    certificate = stul.BSTR_BinToB64(std.certificates);
                    // The certificate object is loaded with the Base64 value before
                    // GetCertificateInfos reads its details.
                    stu.B64Cert = certificate;
                    certInfoObject = TelroVo.GetCertificateInfos(stu, stul, certInfoObject, certificate, 1);
                    code = std.GetErrorCode();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // An exception leaves code at its default value, so callers see only the message
                // text with the NancyError prefix.
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                // Only the client object is finalized; the certificate and utility objects are
                // just released by clearing the references, on success, failure and exception
                // alike.
                if (std != null)
                    std.Finalize();
                std = null;
                stu = null;
                stul = null;
            }
        }
    }
}
