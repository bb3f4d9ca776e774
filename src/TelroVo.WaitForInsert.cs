/*
 * Checks, through two objects created by ProgID, whether a card matching the given ATR is present
 * and whether one of its token certificates matches a protect code. The return value reports
 * whether the check ran without error, while rv reports whether a match was found, and message and
 * code carry error details. Any exception during creation or the calls is caught and turned into a
 * false return with a prefixed message. The finally block finalizes the client whenever it was
 * created.
 */
using System;
using BrameroDTO;

namespace EvmeZa
{
    partial class TelroVo
    {
        // What AtxUtility.WaitForInsert answers when no reader matches the given atr.
        private const int READER_NOT_FOUND = 10;

        public static bool WaitForInsert(WaitForInsert inputData, out bool rv, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            Type atxUtilityType = null;
            dynamic atxUtility = null;
            bool initSuccess = false;
            // Outputs are preset so that every early return leaves defined values: rv false, an
            // empty message and the default code.
            rv = false;
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                // ProgID lookup and instance creation can each yield null, and both cases throw so
                // that the catch block builds the message.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null) throw new Exception(Resource.GetAtxClientNullError);

                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null) throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null) throw new Exception(Resource.GetAtxUtilityNullError);

                // The result is compared only against READER_NOT_FOUND, so any other value moves
                // on to the certificate check.
                var result = atxUtility.WaitForInsert(inputData.atr, 0, "");
                if (result == READER_NOT_FOUND)
                {
                    // A missing reader is not an error, because execution falls through to the
                    // final success return and the method returns true with rv false.
                    rv = false;
                }
                else
                {
                    object openCardAtrs = new object();
                    initSuccess = atxClient.GetAtrs(ref openCardAtrs); //列出已插入的atr
                    if (initSuccess == false)
                    {
                        message = atxClient.GetErrorMessage();
                        code = atxClient.GetErrorCode();
                        return false;
                    }
                    else
                    {
                        // Exactly one inserted card is required; zero or several cards both end
                        // with the limit message while code stays at its default.
                        if (atxClient.cardAtrsLength != 1)
                        {
                            message = Resource.ProtectCountLimit;
                            return false;
                        }
                        // pkcs11 is a comma-separated list of module paths tried in order, so
                        // "a.dll,b.dll" tries a.dll first.
                        string[] allModuleStr = inputData.pkcs11.Split(',');
                        for (int i = 0; i < allModuleStr.Length; i++)
                        {
                            string libpath = allModuleStr[i];
                            atxClient.SetLicense(
                                "<LICENSE_KEY>",
                                "<LICENSE_NAME>");
                            if (!atxClient.Init(libpath).Equals(0))
                            {
                                message = atxClient.GetErrorMessage() + " " + libpath;
                                // A failed Init whose message mentions "Smart Card" finalizes the
                                // client and moves on to the next module instead of failing the
                                // whole call.
                                if (message.IndexOf("Smart Card") >= 0)
                                {
                                    atxClient.Finalize();
                                    continue;
                                }
                                code = atxClient.GetErrorCode();
                                return false;
                            }
                            initSuccess = atxClient.GetCertFromToken("0", -1, "1");
                            if (initSuccess == false)
                            {
                                // An export failure on HCAPKCS11.dll gets its own message, and
                                // code keeps its default in that branch.
                                if (atxClient.GetErrorMessage().IndexOf("ExportCertificate failed") >= 0 && libpath.Equals("HCAPKCS11.dll"))
                                {
                                    message = Resource.NotSupportThisHCA;
                                }
                                else
                                {
                                    message = atxClient.GetErrorMessage();
                                    code = atxClient.GetErrorCode();
                                }
                                return false;
                            }
                            // Each certificate's serial number is hashed with SHA1 and compared to
                            // protectCode, and the first match returns true with rv true.
                            for (int j = 0; j < Convert.ToInt32(atxClient.certificatesLength); j++)
                            {
                                string certBase64 = atxClient.GetCertificateAt(j).ToString();
                                string certSN = GetCertSN(certBase64);
                                if (BrameroUtility.SHA1(certSN).Equals(inputData.protectCode))
                                {
                                    rv = true;
                                    code = Resource.Atx_DEFAULT;
                                    return true;
                                }
                            }
                        }
                    }
                }
                // This is reached when the reader was not found or when no module yielded a
                // matching certificate, and it still counts as success with rv false.
                code = Resource.Atx_DEFAULT;
                return true;
            }
            catch (Exception exception)
            {
                // The exception text is appended to the generic error prefix, and code keeps
                // whatever value it held before the throw.
                message = Resource.NancyError;
                message += exception.Message;
                return false;
            }
            finally
            {
                // The dynamic references are cleared after the client is finalized.
                if (atxClient != null) atxClient.Finalize();
                atxClient = null;
                atxUtility = null;
            }
        }
    }
}
