/*
 * Decodes enveloped data with a token by late-binding two COM objects created from their ProgIDs:
 * a client that does the decode, and a utility that turns the client's binary result into the
 * returned string. Results come back through the boolean and the out parameters rather than
 * through exceptions.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool DecodeBinaryByToken(BrameroDTO.DecodeBinaryByToken inputData, out string envDecodedData, out string message, out string code)
        {
            System.Type atxClientType = null;
            dynamic atxClient = null;
            System.Type atxUtilityType = null;
            dynamic atxUtility = null;
            message = "";
            // Defaults are set up front so every return path leaves all out parameters assigned,
            // including the catch.
            code = Resource.NancyCodeDefault;
            envDecodedData = "";
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                // --- checking result
                if (atxClientType == null) throw new System.Exception(Resource.GetAtxClientNullError);
                atxClient = System.Activator.CreateInstance(atxClientType);

                // --- validate var
                if (atxClient == null) throw new System.Exception(Resource.GetAtxClientNullError);

                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                // --- checking result
                if (atxUtilityType == null) throw new System.Exception(Resource.GetAtxUtilityNullError);
                atxUtility = System.Activator.CreateInstance(atxUtilityType);

                // --- validate var
                if (atxUtility == null) throw new System.Exception(Resource.GetAtxUtilityNullError);
                // A null slot leaves the client's own tokenSlot unchanged.
                if (inputData.slot != null) atxClient.tokenSlot = (int)inputData.slot;

                // Dynamic calls are resolved at run time, so a missing COM member throws here and
                // ends in the catch.
                bool isSuccess = atxClient.ServiceDecodeByToken(inputData.pkcs11, inputData.pincode, inputData.envData, 1);
                if (!isSuccess)
                {
                    // On failure, the client's error text and code are returned and envDecodedData
                    // stays empty.
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    envDecodedData = atxUtility.BSTR_BinToB64(atxClient.envDecodedBinData);
                    code = atxClient.GetErrorCode();
                }
                return true;
            }
            catch (Exception e)
            {
                // An exception keeps the default code and puts the resource prefix before the
                // exception text.
                message = Resource.NancyError;
                message += e.Message;
                return false;
            }
            finally
            {
                // Finalize runs on every path once the client exists.
                if (atxClient != null)
                    atxClient.Finalize();
                // --- reset pointers
                atxClient = null;
                atxUtility = null;
            }
        }
    }
}
