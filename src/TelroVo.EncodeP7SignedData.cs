/*
 * Signs data in PKCS#7 form through three late-bound COM components created from ProgIDs: a client
 * that signs, a certificate object and a utility object. Input settings are copied onto the client
 * and utility, then ServiceEncodeP7SignedData runs. On success the signed data, signature and
 * Base64 certificate are copied out and parsed into certInfoObject via GetCertificateInfos. Any
 * failure becomes a false result, with message and code set from the client or from the exception.
 */
using System;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;
using BrameroDTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvmeZa
{
    partial class TelroVo

    {
        public static bool EncodeP7SignedData(EncodeP7SignedData inputData, out string p7SignedData, out string signature, out string certificate, out JObject certInfoObject, out string message, out string code)

        {
            // Declared outside the try so the finally block can reach and release them.
            Type atxClientType = null;
            dynamic atx = null;
            Type atxCertType = null;
            dynamic atxCert = null;
            Type atxUtilType = null;
            dynamic atxUtil = null;
            p7SignedData = "";
            signature = "";
            certificate = "";
            // Every out parameter gets a default first, so each exit path, including the catch,
            // returns defined values.
            certInfoObject = new JObject();
            message = "";
            code = Resource.NancyCodeDefault;
            bool result;
            try
            {
                // Each component is resolved by ProgID and then created; a null type or a null
                // instance becomes an exception, which the catch turns into a message.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                atx = Activator.CreateInstance(atxClientType);
                if (atx == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                atxCertType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
                if (atxCertType == null)
                {
                    throw new Exception(Resource.GetAtxCertificateNullError);
                }
                atxCert = Activator.CreateInstance(atxCertType);
                if (atxCert == null)
                {
                    throw new Exception(Resource.GetAtxCertificateNullError);
                }
                atxUtilType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilType == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                atxUtil = Activator.CreateInstance(atxUtilType);
                if (atxUtil == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                // signAlg and p7Format are read with .Value, so a null one throws
                // InvalidOperationException, which ends in the catch with result false.
                atx.RSASignAlg(inputData.signAlg.Value);
                if (inputData.slot.HasValue)
                {
                    atx.tokenSlot = inputData.slot.Value;
                }
                if (inputData.handle.HasValue)
                {
                    atx.tokenHandle = inputData.handle.Value;
                }
                if (inputData.codePage.HasValue)
                {
                    atxUtil.codePage = inputData.codePage.GetValueOrDefault();
                }
                if (atx.ServiceEncodeP7SignedData(inputData.pkcs11, inputData.ticket, inputData.pincode, inputData.p7Format.Value))
                {
                    p7SignedData = atx.p7SignedData;
                    signature = atx.signature;
                    // The same Base64 string is returned, loaded into atxCert and passed with
                    // CERT_FMT_BASE64 so GetCertificateInfos reads it as Base64.
                    certificate = atxUtil.BSTR_BinToB64(atx.certificates);
                    atxCert.B64Cert = certificate;
                    certInfoObject = GetCertificateInfos(atxCert, atxUtil, certInfoObject, certificate, CERT_FMT_BASE64);
                    // The client's code is read on success too, so code may differ from the
                    // default even when the result is true.
                    code = atx.GetErrorCode();
                    result = true;
                }
                else
                {
                    message = atx.GetErrorMessage();
                    code = atx.GetErrorCode();
                    result = false;
                }
            }
            catch (Exception ex)
            {
                // code keeps its default here; message is the NancyError prefix followed by the
                // exception text.
                message = Resource.NancyError;
                message += ex.Message;
                result = false;
            }
            finally
            {
                // Runs on success, failure and exception; only the client gets Finalize, while the
                // other two references are just dropped.
                if (atx != null)
                {
                    atx.Finalize();
                }
                atx = null;
                atxUtil = null;
                atxCert = null;
            }
            return result;
        }
    }
}
