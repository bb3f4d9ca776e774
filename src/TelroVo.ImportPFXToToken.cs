/*
 * Imports PFX data into a token through late-bound objects created from ProgIDs, returning success
 * as a Boolean with a text message and a code through out parameters. Both objects are created
 * first, and any failure there, or in the import itself, is caught and turned into a false result.
 * The client is finalized in the finally block on every path.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static Boolean ImportPFXToToken(BrameroDTO.ImportPFXToToken inputData, out String message, out String code)
        {
            Type AtxClientType = null;
            dynamic AtxClient = null;
            Type AtxUtilityType = null;
            dynamic AtxUtility = null;

            message = "";
            // The code stays at this default only when the failure happens before the import call,
            // because both later paths overwrite it.
            code = Resource.NancyCodeDefault;

            try
            {
                AtxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (AtxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                AtxClient = Activator.CreateInstance(AtxClientType);
                if (AtxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                AtxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (AtxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                AtxUtility = Activator.CreateInstance(AtxUtilityType);
                if (AtxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                
                var random = "";
                var randomUtility = new RandomUtility();
                // A single random value serves both fields, so when label and id are both empty
                // they end up equal.
                random = randomUtility.GenRandom(8);
                if (string.IsNullOrEmpty(inputData.label))
                    inputData.label = random;
                if (string.IsNullOrEmpty(inputData.id))
                    inputData.id = random;

                // The slot is assigned only when one is supplied; otherwise the client keeps
                // whatever slot it already holds.
                if (inputData.slot != null)
                {
                    AtxClient.tokenSlot = inputData.slot.Value;
                }
                dynamic result = AtxClient.ServiceImportPFXDataToToken(
                    inputData.pkcs11, inputData.pincode,
                    inputData.pfx, inputData.pfxPwd,
                    inputData.label, inputData.id);

                if (!result)
                {
                    // The code is read before throwing, so the catch block returns the client's
                    // own error code rather than the default.
                    code = AtxClient.GetErrorCode();
                    throw new Exception(AtxClient.GetErrorMessage());
                }

                code = AtxClient.GetErrorCode();

                return true;
            }
            catch (Exception e)
            {
                // The caller gets the fixed error prefix followed by the exception text, whether
                // the failure came from creating the objects or from the import.
                message = Resource.NancyError;
                message += e.Message;

                return false;
            }
            finally
            {
                // The null check skips Finalize when creating the client failed.
                if (AtxClient != null)
                    AtxClient.Finalize();

                AtxClient = null;
                AtxUtility = null;
            }
        }
    }
}
