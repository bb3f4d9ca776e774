/*
 * Signs data with a PFX file through three objects created at run time from ProgIDs: a client that
 * signs, a utility that turns the client's binary certificates into Base64, and a certificate
 * object handed to GetCertificateInfos. The client gets the RSA signature algorithm first, then
 * signs with the PFX path, password, ticket and signature format. On success the signature, Base64
 * certificate and certificate details come back through out parameters. On failure the client's
 * error message and code, or the exception text, come back instead, and finally releases the
 * objects either way.
 */
using System;
using Newtonsoft.Json.Linq;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// 以 PFX 檔簽章資料
        /// </summary>
        /// <param name="inputData">簽章輸入資料</param>
        public static Boolean SignDataByPfx(BrameroDTO.SignDataByPfx inputData, out String signature, out String certificate, out JObject certInfoObject, out String message, out String code)
        {
            // Declared outside try so finally can still reach whichever objects were created
            // before a failure.
            Type AtxClientType = null;
            dynamic AtxClientObject = null;
            Type AtxCertType = null;
            dynamic AtxCertObject = null;
            Type UtilityType = null;
            dynamic AtxUtilityObject = null;

            // Every out parameter gets a default first, so each return path, the catch included,
            // leaves them assigned.
            signature = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                //Create the object
                //建立 atx client 物件
                AtxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                // A null Type means the ProgID did not resolve, and a null instance means
                // activation failed; both throw so the catch reports the matching resource
                // message.
                if (AtxClientType == null) { throw new Exception(Resource.GetAtxClientNullError); }
                AtxClientObject = Activator.CreateInstance(AtxClientType);
                if (AtxClientObject == null) { throw new Exception(Resource.GetAtxClientNullError); }
                //建立 atx certificate 物件
                AtxCertType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (AtxCertType == null) { throw new Exception(Resource.GetAtxCertificateNullError); }
                AtxCertObject = Activator.CreateInstance(AtxCertType);
                if (AtxCertObject == null) { throw new Exception(Resource.GetAtxCertificateNullError); }
                //建立 atx utility 物件
                UtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (UtilityType == null) { throw new Exception(Resource.GetAtxUtilityNullError); }
                AtxUtilityObject = Activator.CreateInstance(UtilityType);
                if (AtxUtilityObject == null) { throw new Exception(Resource.GetAtxUtilityNullError); }

                // Call the method
                //==設定 RSA 簽章演算法==
                AtxClientObject.RSASignAlg(inputData.signAlg.Value);
                //==呼叫 atx client 以 pfx 簽章
                dynamic result = AtxClientObject.ServiceSignDataByPFX(inputData.pfxPath, inputData.pfxPwd, inputData.ticket, inputData.sigFormat.Value);
                // On a false result, signature and certificate stay empty and the client supplies
                // the message and code.
                if (!result)
                {
                    //發生錯誤時，以以下兩種方法取得錯誤訊息。
                    message = AtxClientObject.GetErrorMessage();
                    code = AtxClientObject.GetErrorCode();
                    return false;
                }
                // receive signature from AtxClientObject property : signature
                signature = AtxClientObject.signature;
                // receive signer certificates from AtxClientObject property : certificates, encoded to base64
                certificate = AtxUtilityObject.BSTR_BinToB64(AtxClientObject.certificates);
                // The certificate object receives the Base64 text before GetCertificateInfos gets
                // that object together with the same string and the Base64 format flag.
                AtxCertObject.B64Cert = certificate;
                certInfoObject = GetCertificateInfos(AtxCertObject, AtxUtilityObject, certInfoObject, certificate, CERT_FMT_BASE64);
                // Even on success, code is taken from the client rather than left at its default.
                code = AtxClientObject.GetErrorCode();
                return true;
            }
            catch (Exception e)
            {
                // Here code keeps its default value, and message is the resource prefix followed
                // by the exception text.
                message = Resource.NancyError;
                message += e.Message;
                return false;
            }
            finally
            {
                //== dispose atx 物件
                if (AtxClientObject != null) { AtxClientObject.Finalize(); }
                AtxClientObject = null;
                AtxCertObject = null;
                AtxUtilityObject = null;
            }
        }


    }
}
