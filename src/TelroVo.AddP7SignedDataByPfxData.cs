/*
 * Adds a PKCS#7 signature to existing signed data using a PFX through the TelroVo COM components,
 * and returns the new signed data, the signing certificate and its details. Three objects are
 * created by ProgID: a client that signs, a utility that encodes and a certificate object that is
 * read for details. The client's signing algorithm must be set before the signing call. After that
 * call, its results and error details are read from the same client. The finally block then calls
 * the client's Finalize and drops all three references.
 */
using System;
using Newtonsoft.Json.Linq;

namespace EvmeZa
{
    internal partial class TelroVo
    {
        /*TelroVo Client SDK相關API呼叫IIS API

        AddP7SignedDataByPfxData*/

        public static bool AddP7SignedDataByPfxData(BrameroDTO.AddP7SignedDataByPfxData inputData, out string p7SignedData, out string certificate, out JObject certInfoObject, out string message, out string code)
        {

            // Reference variable
            Type atxClientType = null;//Type為類別資料
            dynamic atxClient = null;//物件資料
            Type atxCertType = null;
            dynamic atxCert = null;
            Type utilType = null;
            dynamic util = null;

            // Default value for output parameters
            p7SignedData = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            // Every output is assigned before the try, so each return path, including the catch,
            // leaves them set; code keeps this default unless the client supplies one.
            code = Resource.NancyCodeDefault;

            // Exceptions from the checks below, from a null signAlg, oldP7Format or newP7Format
            // (.Value throws) or from the COM calls all end in the catch.
            try
            {
                #region 啟動OCX元件
                //取AtxClient.ocx類別註冊資料put into Type Structure
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                // A ProgID that does not resolve and an instance that is not created both raise
                // the same error.
                if (atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);

                if (atxClient == null) throw new Exception(Resource.GetAtxClientNullError);

                //取AtxCert.ocx類別註冊資料put into Type Structure
                atxCertType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if(atxCertType == null) throw new Exception(Resource.GetAtxCertificateNullError);
                atxCert = Activator.CreateInstance(atxCertType);

                if (atxCert == null) throw new Exception(Resource.GetAtxCertificateNullError);


                //取AtxUtility.ocx類別註冊資料put into Type Structure
                utilType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (utilType == null) throw new Exception(Resource.GetAtxUtilityNullError);
                util = Activator.CreateInstance(utilType);

                if (util == null) throw new Exception(Resource.GetAtxUtilityNullError);
                #endregion

                // Set the RSA Sign Algorithm
                atxClient.RSASignAlg(inputData.signAlg.Value);

                // Call ActiveX function
                dynamic retVal = atxClient.ServiceAddP7SignedDataByPfxData(
                            inputData.pfx,
                            inputData.pfxPwd,
                            inputData.oldP7,
                            inputData.oldP7Format.Value,
                            inputData.newP7Format.Value);

                // retVal is dynamic, so the component's return value is tested as a bool at run
                // time.
                if (!retVal)
                {
                    // The error details come from the client after the failed call and before
                    // finally releases it.
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    p7SignedData = atxClient.p7SignedData;
                    // The client's certificates value is encoded to Base64 by the utility. The
                    // same string is returned and assigned to the certificate object, so
                    // GetCertificateInfos reads the signing certificate.
                    certificate = util.BSTR_BinToB64(atxClient.certificates);

                    //set B64Cert 的屬性為加簽時證書
                    atxCert.B64Cert = certificate;
                    /** 取得證書屬性 **/
                    certInfoObject = GetCertificateInfos(atxCert, util, certInfoObject, certificate, CERT_FMT_BASE64);
                    // The client's code is returned on success as well as on failure.
                    code = atxClient.GetErrorCode();

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Here code keeps its default and the other outputs stay empty; message is the
                // resource prefix followed by the exception text.
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                // Release global variable
                if (atxClient != null) atxClient.Finalize();
                atxClient = null;
                atxCert = null;
                util = null;
            }
        }


    }
}
