using System;
using BrameroDTO;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool WriteFile(WriteBinaryFile inputData, out string message, out string code)
        {
            dynamic obj = null;
            dynamic atxUtility = null;
            message = string.Empty;
            code = Resource.NancyCodeDefault;
            try
            {
                Type ObjType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (ObjType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                obj = Activator.CreateInstance(ObjType);
                if (obj == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                Type utilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (utilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(utilityType);
                if (atxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);
                dynamic data = null;
                switch (inputData.fileFormat)
                {
                    case (int)InputFileFormat.HexString:
                        data = atxUtility.BSTR_HexStringToBin(inputData.data);
                        break;
                    case (int)InputFileFormat.Base64String:
                        data = atxUtility.BSTR_B64ToBin(inputData.data);
                        break;
                    default:
                        break;
                }
                dynamic result = obj.WriteFile(inputData.filePath, data);
                if (!result)
                {
                    message = obj.GetErrorMessage();
                    code = obj.GetErrorCode();
                    return false;
                }
                code = obj.GetErrorCode();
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
                if (obj != null)
                    obj.Finalize();
                obj = null;
                atxUtility = null;
            }
        }
   
    }
}
