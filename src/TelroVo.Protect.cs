/*
 * Loads a client object by ProgID, requires exactly one card ATR, then tries each comma-separated
 * PKCS#11 module from the input in turn. It stops at the first certificate that DetectCA returns
 * false for, and the SHA1 of the message DetectCA produced becomes protectCode. Results go out
 * through the out parameters, and the return value reports success. The finally block finalizes
 * the client on every exit, including exceptions.
 */
using BrameroDTO;
using Newtonsoft.Json;
using NLog;
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// Returns true only when a protect code was produced; on false, message and sometimes code
        /// explain why.
        /// </summary>
        public static bool Protect(BrameroDTO.Protect inputData, out string atr, out string protectCode, out string message,out string code)
        {
            Type AtxClientType = null;
            dynamic AtxClient = null;
            bool isSuccess = false;
            atr = "";
            protectCode = "";
            message = "";
            // code keeps this default unless a client error or a success overwrites it.
            code = Resource.NancyCodeDefault;
            try
            {
                AtxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (AtxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                AtxClient = Activator.CreateInstance(AtxClientType);
                if (AtxClient == null) throw new Exception(Resource.GetAtxClientNullError);

                Object out_atrs = new object();
                isSuccess = (bool)AtxClient.GetAtrs(ref out_atrs);
                if (!isSuccess)
                {
                    message = (string)AtxClient.GetErrorMessage();
                    code = (string)AtxClient.GetErrorCode();
                    return false;
                }

                // Both zero cards and several cards fail here with the count-limit message,
                // leaving code at its default.
                if (AtxClient.cardAtrsLength != 1)
                {
                    message = Resource.ProtectCountLimit;
                    return false;
                }
                atr = AtxClient.GetCardAtrAt(0).ToString();

                string[] Atxclients = inputData.pkcs11.Split(',');
                foreach (string pkcs11 in Atxclients)
                {
                    AtxClient.SetLicense("YOUR_LICENSE_KEY", "YOUR_LICENSE_NAME");
                    // An Init result of 1 counts as failure. Errors mentioning "Smart Card"
                    // finalize this module and move on to the next one, while any other error
                    // aborts.
                    if (AtxClient.Init(pkcs11).Equals(1))
                    {
                        message = AtxClient.GetErrorMessage() + " " + pkcs11;
                        if (message.IndexOf("Smart Card") >= 0)
                        {
                            AtxClient.Finalize();
                            continue;
                        }
                        return false;
                    }

                    // A failure here aborts every remaining module instead of trying the next one.
                    isSuccess = (bool)AtxClient.GetCertFromToken(0.ToString(), -1, 1.ToString());
                    if(!isSuccess){
                        if (AtxClient.GetErrorMessage().IndexOf("ExportCertificate failed") >= 0 && pkcs11.Equals("HCAPKCS11.dll"))
                            message= Resource.NotSupportThisHCA;
                        else
                        {
                            message = (string)AtxClient.GetErrorMessage();
                            code = (string)AtxClient.GetErrorCode();
                        }
                        return false;
                    }

                    for (var s = 0; s < Convert.ToInt32(AtxClient.certificatesLength); s++)
                    {
                        string cert = AtxClient.GetCertificateAt(s).ToString();
                        string toBeSignedMsg = "";
                        // Success is the false branch: the toBeSignedMsg that DetectCA filled in
                        // is hashed.
                        if (!DetectCA(cert, out toBeSignedMsg))
                        {
                            protectCode = BrameroUtility.SHA1(toBeSignedMsg);
                            code = Resource.Atx_DEFAULT;
                            return true;
                        }
                    }
                }

                // Reached when every module was skipped or none of their certificates qualified.
                // An empty pkcs11 string still gives Split one empty entry.
                message = Resource.SlotMissedError;
                return false;
            }
            catch (Exception e)
            {
                // The message becomes this prefix plus the exception text, while code keeps
                // whatever value it last had.
                message = Resource.NancyError;
                message += e.Message;
                return false;
            }
            finally
            {
                // This also runs after a return inside try, so the client is finalized again even
                // if the loop already finalized a skipped module.
                if (AtxClient != null)
                    AtxClient.Finalize();
                AtxClient = null;
            }

        }
    }
}
