/*
 * Creates three COM objects by ProgID (a client, a certificate and a utility) and sets the
 * client's RSA signing algorithm, plus an optional token slot and handle. It then calls the
 * client's ServiceAddP7SignedData with the PKCS#11 module, PIN, old P7 and both P7 formats. On
 * success it returns the new signed data, the client's certificates as Base64, and details parsed
 * by GetCertificateInfos. On failure it returns the client's error message and code. Exceptions
 * become a prefixed message, and the client is finalized in finally.
 */
using System;
using Newtonsoft.Json.Linq;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// [서명검증 서비스] PKCS#7 Signed Data 추가 함수
        /// </summary>
        /// <param name="inputData">BrameroDTO.AddP7SignedData : 함수 입력 파라메터들</param>
        /// <param name="p7SignedData">string : 서명값</param>
        /// <param name="certificate">string : 인증서</param>
        /// <param name="certInfoObject">JObject : 인증서 상세 정보</param>
        /// <param name="message">string : 결과 메시지</param>
        /// <param name="code">string : 결과 코드</param>
        /// <returns>bool : 서명 성공 여부 (true : 성공, false : 실패)</returns>
        public static bool AddP7SignedData(BrameroDTO.AddP7SignedData inputData, out string p7SignedData, out string certificate, out JObject certInfoObject, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;

            Type atxCertificateType = null;
            dynamic atxCertificate = null;

            Type atxUtilityType = null;
            dynamic atxUtility = null;

            bool retVal = false;

            // Outputs are set before the try so every return path, including the catch, leaves
            // them defined; code keeps this default if an exception occurs.
            p7SignedData = "";
            certificate = "";
            certInfoObject = new JObject();
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                // ATX Client 생성
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                // Each type and instance is checked for null, and a failure throws into the catch,
                // so later objects are never created.
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                atxClient = Activator.CreateInstance(atxClientType);

                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);


                // ATX Certificate 생성
                atxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");

                if (atxCertificateType == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);

                atxCertificate = Activator.CreateInstance(atxCertificateType);

                if (atxCertificate == null)
                    throw new Exception(Resource.GetAtxCertificateNullError);


                // ATX Utility 생성
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");

                if (atxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                atxUtility = Activator.CreateInstance(atxUtilityType);

                if (atxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);


                // 서명 알고리즘 설정
                atxClient.RSASignAlg(inputData.signAlg.Value);

                // Slot and handle are optional and are assigned only when supplied; otherwise the
                // client keeps whatever values it already had.
                if (inputData.slot != null)
                    atxClient.tokenSlot = inputData.slot.Value;

                if (inputData.handle != null)
                    atxClient.tokenHandle = inputData.handle.Value;

                retVal = atxClient.ServiceAddP7SignedData(inputData.pkcs11, inputData.pincode, inputData.oldP7, inputData.oldP7Format.Value, inputData.newP7Format.Value);

                if (!retVal)
                {
                    // On a service failure, the error text and code come from the client, and the
                    // signature and certificate outputs stay empty.
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    p7SignedData = atxClient.p7SignedData;
                    // The client's certificates value is converted to Base64 and loaded into the
                    // certificate object before GetCertificateInfos reads it as Base64.
                    certificate = atxUtility.BSTR_BinToB64(atxClient.certificates);
                    atxCertificate.B64Cert = certificate;
                    certInfoObject = GetCertificateInfos(atxCertificate, atxUtility, certInfoObject, certificate, CERT_FMT_BASE64);
                    // The code is read from the client on success too, so callers get its result
                    // code rather than the default.
                    code = atxClient.GetErrorCode();
                    return true;
                }
            }
            catch (Exception e)
            {
                // The message is the resource prefix followed by the exception text.
                message = Resource.NancyError;
                message = message + e.Message;
                return false;
            }
            finally
            {
                // This runs on every exit, including the early returns; only the client gets
                // Finalize, while the other two references are simply dropped.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;

                atxCertificate = null;

                atxUtility = null;
            }
        }
    }
}
