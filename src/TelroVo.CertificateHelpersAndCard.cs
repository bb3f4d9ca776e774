/*
 * Provides certificate helpers and two card queries backed by a COM component located by ProgID.
 * The fingerprint helper decodes a hex or Base64 certificate through a caller-supplied utility
 * object, digests it and returns the digest as hex. DetectCA and GetCertSN parse a Base64
 * certificate with X509Certificate2 to read its serial number and CA flag. Each card query creates
 * a fresh AtxClient, calls it, reads its error code, and always calls Finalize on it in the
 * finally block, whether the call succeeded or threw.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft;
using BrameroDTO;
using System.Security.Cryptography.X509Certificates;
using EvmeZa;
using NLog;


namespace EvmeZa
{
    partial class TelroVo
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region cert.h , pkcs7.h
        private const int CERT_FMT_HEX = 0;
        private const int CERT_FMT_BASE64 = 1;
        #endregion

        /// <summary>
        /// Any certFormat other than the two constants, including null, matches no case and returns
        /// the empty string. Both branches differ only in how the text is decoded to bytes before
        /// the same digest and hex encoding.
        /// </summary>
        private static string fingerprint(dynamic _atxCertificate, dynamic _atxUtility, string cert, int? certFormat)
        {
            string s = "";
            switch (certFormat)
            {
                case CERT_FMT_HEX:
                    s = _atxUtility.BSTR_BinToHexString(_atxUtility.DigestData(_atxUtility.BSTR_HexStringToBin(cert), 0));
                    break;
                case CERT_FMT_BASE64:
                    s = _atxUtility.BSTR_BinToHexString(_atxUtility.DigestData(_atxUtility.BSTR_B64ToBin(cert), 0));
                    break;
            }
            return s;
        }



        #region 私有函式
        /// <summary>
        /// The out value is cleared first, so it is empty if decoding or parsing throws. Exceptions
        /// are not caught here and reach the caller.
        /// </summary>
        private static Boolean DetectCA(string B64Cert, out string sn)
        {
            sn = "";
            byte[] byteCert = BrameroUtility.DecodeBase64(B64Cert);
            X509Certificate2 Cert = new X509Certificate2(byteCert);
            sn = Cert.SerialNumber;

            foreach (X509Extension ext in Cert.Extensions)
            {
                if (ext.Oid.Value.Equals("2.5.29.19"))
                {
                    X509BasicConstraintsExtension extBasic = (X509BasicConstraintsExtension)ext;
                    return extBasic.CertificateAuthority;
                }
            }
            return false;
        }

        /// <summary>
        /// SerialNumber comes back from X509Certificate2 as a hex string. Invalid Base64 or
        /// certificate data throws to the caller.
        /// </summary>
        private static string GetCertSN(string B64Cert)
        {
            byte[] byteCert = BrameroUtility.DecodeBase64(B64Cert);
            X509Certificate2 Cert = new X509Certificate2(byteCert);
            return Cert.SerialNumber;
        }
        #endregion

        #region ATX JSON API
        /// <summary>
        /// A true result means only that the component call did not throw. The component's own
        /// status comes back in code, so callers must check it as well.
        /// </summary>
        public static Boolean GetCardID(GetCardID inputData, out string cardId, out string message, out string code)
        {
            logger.Trace("TelroVo.GetCardID(): Start.");
            Type atxClientType = null;
            dynamic atxClient = null;
            cardId = "";
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // For multiple slot cards.
                // ex: mobau2.0
                if (inputData.slot != null)
                {
                    // Set before the service call so that the chosen slot is read on multi-slot
                    // cards. With no slot given, the component keeps its default.
                    atxClient.tokenSlot = inputData.slot.Value;
                }
                cardId = atxClient.ServiceGetCardID(inputData.pkcs11);
                code = atxClient.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("TelroVo.GetCardID(): Error!" + ex.Message);
                // The message is the resource prefix followed by the exception text. In this path,
                // code keeps its default value.
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                // Finalize runs on every path once the object exists. If the type lookup or
                // creation failed, atxClient is still null and nothing is released.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
            }
        }

        public static Boolean GetCardType(out string cardType, out string message, out string code)
        {
            logger.Trace("TelroVo.GetCardType(): Start.");
            Type atxClientType = null;
            dynamic atxClient = null;
            cardType = "";
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // Unlike GetCardID, this query takes no input and sets no slot.
                cardType = atxClient.GetCardType();
                code = atxClient.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("TelroVo.GetCardType(): Error!" + ex.Message);
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
            }
        }
        #endregion

    }
}
