/*
 * Imports a PFX bundle into a hardware token through two late-bound objects created from ProgIDs:
 * a utility object decodes the Base64 PFX and writes it to a randomly named temporary file, and a
 * client object imports that file into the token. Failures at any step are thrown and caught, so
 * the method reports failure through its false result, the message and the code. Cleanup deletes
 * the temporary file and finalizes the client.
 */
using System;
using BrameroDTO;
using Scripting;
using Newtonsoft.Json;
using Nancy;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// Import PFX to token ATX2
        /// </summary>
        /// <param name="inputData">PFX and token information</param>
        /// <param name="message">The message</param>
        private static bool ImportPFXToToken2(BrameroDTO.ImportPFXToToken inputData, out String message, out String code)
        {
            // All handles start as null so the finally block can tell how far setup got before a
            // failure.
            Type atxClientType = null;
            dynamic atxClient = null;
            Type atxUtilityType = null;
            dynamic atxUtility = null;
            FileSystemObject fsObject = null;
            string strFilePath = null;
            message = "";
            // The code stays at this default unless a later step reads one from the client.
            code = Resource.NancyCodeDefault;
            try
            {
                // Both objects are created by ProgID, and a missing type or a null instance is
                // thrown as an error.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null)
                {
                    throw new Exception(Resource.GetAtxUtilityNullError);
                }
                fsObject = new FileSystemObject();
                Folder objFolder = fsObject.GetSpecialFolder(SpecialFolderConst.TemporaryFolder);
                string strFileName = String.Empty;
                RandomUtility randomUtility = new RandomUtility();
                try
                {
                    // The 8-character random name gives the temporary file path and, below, the
                    // default label and id.
                    strFileName = randomUtility.GenRandom(8);
                }
                finally
                {
                    randomUtility = null;
                }
                strFilePath = objFolder.Path + @"\" + strFileName;

                // The PFX arrives as Base64 and is decoded to binary before writing; only a result
                // equal to 1 counts as success.
                dynamic hrWF = atxUtility.WriteFile(strFilePath, atxUtility.BSTR_B64ToBin(inputData.pfx));
                if (!hrWF.Equals(1))
                {
                    code = atxClient.GetErrorCode();
                    throw new Exception(Resource.WriteTempPFXError);
                }
                //set default
                if (String.IsNullOrEmpty(inputData.label))
                    inputData.label = strFileName;
                if (String.IsNullOrEmpty(inputData.id))
                    inputData.id = strFileName;
                // The token slot is set only when one is supplied; otherwise the client keeps its
                // own setting.
                if (inputData.slot!=null)
                    atxClient.tokenSlot = (int)inputData.slot;
                dynamic hr = atxClient.ServiceImportPFXToToken(inputData.pkcs11, inputData.pincode, strFilePath, inputData.pfxPwd, inputData.label, inputData.id);
                if (!hr)
                {
                    code = atxClient.GetErrorCode();
                    throw new Exception(atxClient.GetErrorMessage());
                }
                // The client's code is passed back on success as well as on failure.
                code = atxClient.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {                 
                // The message joins a fixed prefix with the exception text, and the code keeps
                // whatever value it had.
                message = Resource.NancyError;
                message += ex.Message;
                return false;
            }
            finally
            {
                // The temporary file holds the PFX bundle, so it is deleted on every path once
                // written. Finalize runs whether the import succeeded or failed, but only when the
                // client was actually created.
                if (strFilePath != null && fsObject.FileExists(strFilePath))
                    fsObject.DeleteFile(strFilePath);
                // strFilePath is set only after fsObject exists, so the file check above can use
                // fsObject.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;                
                atxUtility = null;
                fsObject = null;
            }
        }
    }
}
