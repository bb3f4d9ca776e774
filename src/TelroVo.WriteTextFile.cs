/*
 * Writes caller-supplied data to a file path through a late-bound COM client located by ProgID,
 * and returns success as a bool with message and code as out parameters. Failures reported by the
 * client pass on its own message and code, while exceptions become a prefixed message and leave
 * the code at its default.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool WriteFile(BrameroDTO.WriteTextFile inputData, out string message, out string code)
        {
            var atxClient = default(dynamic);
            var atxUtility = default(dynamic);
            message = "";
            // Preset so that the exception path returns this default code.
            code = Resource.NancyCodeDefault;
            try
            {
                var atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null) throw new Exception(Resource.GetAtxClientNullError);
                var atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null) throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null) throw new Exception(Resource.GetAtxUtilityNullError);
                // The codepage is set only when the caller supplies one.
                if (inputData.codePage.HasValue)
                    atxClient.codepage = inputData.codePage.Value;

                var atxResponse = atxClient.WriteFile(inputData.filePath, inputData.data);
                // On success the message stays empty, but the code is still read from the client.
                if (!atxResponse)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    code = atxClient.GetErrorCode();
                    return true;
                }
            }
            catch (Exception x)
            {
                message = Resource.NancyError;
                message += x.Message;
                return false;
            }
            finally
            {
                // Runs even when a later step threw, so any client created here is finalized.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
                atxUtility = null;
            }
        }
    }
}
