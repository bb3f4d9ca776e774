/*
 * Reads a text file through a late-bound client created from a registered program identifier,
 * passing back the content, message and code through out parameters. The client is created,
 * optionally given a code page, asked to read, then released in the finally block.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool ReadFile(BrameroDTO.ReadTextFile inputData, out string fileContent, out string message, out string code)
        {
            Type AtxClientType = null;
            dynamic AtxClient = null;
            // Out values are set before the try block so that the catch path also returns them
            // assigned.
            fileContent = "";
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                AtxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (AtxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                AtxClient = Activator.CreateInstance(AtxClientType);
                if (AtxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                if (inputData.codePage != null)
                    AtxClient.codepage = (int)inputData.codePage;

                dynamic returnValue = AtxClient.ReadFile(inputData.filePath, 3.ToString());

                if (!returnValue)
                {
                    message = AtxClient.GetErrorMessage();
                    code = AtxClient.GetErrorCode();
                    return false;
                }
                else
                {
                    fileContent = AtxClient.fileContent;
                    code = AtxClient.GetErrorCode();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Here the code keeps its default value, so exception details reach the caller
                // only through the message.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // Finalize runs only on a client that was actually created; the reference is
                // cleared on every path.
                if (AtxClient != null)
                    AtxClient.Finalize();
                AtxClient = null;
            }
        }
    }
}
