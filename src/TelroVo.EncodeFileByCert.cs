/*
 * Encrypts a file with a certificate by resolving a type from a ProgID, creating an instance of it
 * and calling its EncodeFileByCert through dynamic late binding. The result is a bool, with the
 * object's error message and code copied into the out parameters. Any exception becomes false with
 * a prefixed message, and the instance is finalized in the finally block whenever it was created.
 */
using System;
using BrameroDTO;

namespace EvmeZa
{
    internal partial class TelroVo
    {
        public static bool EncodeFileByCert(EncodeFileByCert inputData, out string message, out string code)
        {
            Type classType = null;
            dynamic obj = null;
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                classType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (classType == null) { throw new Exception(Resource.GetAtxClientNullError); }
                //实例化类               
                obj = Activator.CreateInstance(classType);
                if (obj == null) { throw new Exception(Resource.GetAtxClientNullError); }

                var result = obj.EncodeFileByCert(inputData.inputPath, inputData.certPath, inputData.outputPath, inputData.cmsDataType.Value, inputData.secretKeyAlg.Value);

                if (!result)
                {
                    message = obj.GetErrorMessage();
                    code = obj.GetErrorCode();

                    return false;
                }

                // On success the code is still read from the object, so callers receive its value
                // rather than the default.
                code = obj.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                // Code is not reassigned here, so it keeps whatever was last set, normally the
                // default.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                if (obj != null) { obj.Finalize(); }
                obj = null;
            }
        }
    }
}
