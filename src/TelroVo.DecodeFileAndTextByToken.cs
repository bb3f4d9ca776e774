/*
 * Decrypts either a file or an envelope text string by creating, by ProgID, an object whose type
 * is looked up at run time and calling its decode service with the PKCS#11 module, PIN and data.
 * Each method reports through a bool return plus out message and code. When the decode call fails,
 * the message and code come from the object. When an exception is thrown, the message is a
 * resource prefix plus the exception text, and the code keeps its default. Once the object is
 * created, it is finalized in finally whichever way the method leaves.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool DecodeFileByToken(BrameroDTO.DecodeFileByToken inputData, out string message, out string code)
        {
            Type atxClientType = null;
            // Member calls on this dynamic object are bound at run time, so a missing member
            // surfaces as an exception that the catch below reports.
            dynamic AtxClientObject = null;
            bool returnStatus = false;
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                // A null type becomes an exception, so the catch below reports it with the same
                // message prefix as any other failure.
                if (atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                AtxClientObject = Activator.CreateInstance(atxClientType);

                //建立ATXCLIENT FAIL
                if (AtxClientObject == null) throw new Exception(Resource.GetAtxClientNullError);

                // The slot is nullable; when it is null, the object's tokenSlot is left at
                // whatever value the object already holds.
                if (inputData.slot != null)
                    AtxClientObject.tokenSlot = inputData.slot.Value;

                //解密
                returnStatus = AtxClientObject.ServiceDecodeFileByToken(inputData.pkcs11, inputData.inputPath, inputData.outputPath, inputData.pincode);

                if (!returnStatus)
                {
                    message = AtxClientObject.GetErrorMessage();

                    code = AtxClientObject.GetErrorCode();
                    return false;
                }

                // The code is read from the object on success too, so callers get its code rather
                // than the default.
                code = AtxClientObject.GetErrorCode();             
                return true;
            }
            catch (Exception ex)
            {
                // The code is not set here, so after an exception it still holds NancyCodeDefault.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // This runs after every return above; the null check covers the case where
                // creation threw before any object existed.
                if (AtxClientObject != null)
                    AtxClientObject.Finalize();
                AtxClientObject = null;
            }
        }

        public static bool DecodeTextByToken(BrameroDTO.DecodeTextByToken inputData, out string envDecodedData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic AtxClientObject = null;
            bool returnStatus = false;
            envDecodedData = "";
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                AtxClientObject = Activator.CreateInstance(atxClientType);


                //建立ATXCLIENT FAIL
                if (AtxClientObject == null) throw new Exception(Resource.GetAtxClientNullError);

                if (inputData.slot != null)
                    AtxClientObject.tokenSlot = inputData.slot.Value;

                //解密
                returnStatus = AtxClientObject.ServiceDecodeByToken(inputData.pkcs11, inputData.pincode, inputData.envData, 1);

                if (!returnStatus)
                {
                    message = AtxClientObject.GetErrorMessage();
                    code = AtxClientObject.GetErrorCode();
                    return false;
                }
                // The decoded text is read from a property only after a successful call, so on
                // failure envDecodedData stays an empty string.
                envDecodedData = AtxClientObject.envDecodedData;

                code = AtxClientObject.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                if (AtxClientObject != null)
                    AtxClientObject.Finalize();
                AtxClientObject = null;
            }
        }
    }
}
