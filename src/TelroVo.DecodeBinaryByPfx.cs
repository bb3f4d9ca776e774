/*
 * Runs a decode through two COM objects that are created from ProgIDs and called late-bound by
 * reflection. The client's DecodeByPfx gets the input's envData, pfxPath, pfxPwd and the string
 * "1". On success, its envDecodedBinData property is passed through the utility's BSTR_BinToB64 to
 * make the output string. The bool return and the message and code out parameters report the
 * outcome, and the client's Finalize member is invoked in the finally block once the client
 * exists.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool DecodeBinaryByPfx(BrameroDTO.DecodeBinaryByPfx inputData, out string envDecodedData, out string message, out string code)
        {
            // Declared outside the try so the finally block can reach the client and its type.
            Type atxClientType = null;
            object atxClient = null;



            Type atxUtilityType = null;
            object atxUtility = null;



            // Out parameters are set first, so a failure before the decode leaves envDecodedData
            // empty and code at Resource.NancyCodeDefault.
            envDecodedData = "";
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // Activator.CreateInstance instantiates the COM class that the ProgID lookup
                // returned.
                atxClient = Activator.CreateInstance(atxClientType);

                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);


                // The utility object is only needed on the success path, but it is created before
                // the decode, so a failure here stops the call early.
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                atxUtility = Activator.CreateInstance(atxUtilityType);

                if (atxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);


                //开始准备执行
                var result = atxClientType.InvokeMember
                    (
                        "DecodeByPfx",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,//以绑定方式
                        atxClient,//调用的实例化对象
                        new object[] { inputData.envData, inputData.pfxPath, inputData.pfxPwd, 1.ToString() }
                    );

                // The late-bound result arrives as an object; Convert.ToBoolean turns it into a
                // bool, and a value it cannot convert throws into the catch block.
                if (!Convert.ToBoolean(result))
                {

                    //获得错误信息
                    message = (string)atxClientType.InvokeMember
                        (
                            "GetErrorMessage",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            atxClient,//调用的实例化对象
                            null 
                        );



                    //获得错误代码
                    code = (string)atxClientType.InvokeMember
                        (
                            "GetErrorCode",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            atxClient,//调用的实例化对象
                            null
                        );






                    // On failure, message and code both come from the client's own GetErrorMessage
                    // and GetErrorCode.
                    return false;
                }
                else
                {
                    //获得环境数据
                    envDecodedData = (string)atxUtilityType.InvokeMember
                        (
                            "BSTR_BinToB64",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            atxUtility,//调用的实例化对象
                            new object[] { atxClientType.InvokeMember("envDecodedBinData",
                            System.Reflection.BindingFlags.GetProperty, null, atxClient, null) }//调用的参数数组
                        );



                    //获得错误代码
                    code = (string)atxClientType.InvokeMember
                        (
                            "GetErrorCode",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            atxClient,//调用的实例化对象
                            null
                        );






                    // The code is read back even on success, so the caller gets the client's value
                    // instead of the default.
                    return true;
                }

            }
            catch (Exception ex)
            {
                // Only message is rebuilt here; code keeps whatever value it held when the
                // exception was thrown.
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                //释放不可控的资源
                if (atxClient != null)
                {
                    // atxClientType is non-null whenever atxClient is, so this lookup can be made;
                    // only the client receives a Finalize call.
                    atxClientType.InvokeMember(
                                "Finalize",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null,
                                atxClient,
                                null
                                );
                }

                //局部变量
                atxClient = null;
                // Clearing the locals drops these references to the COM objects.
                atxUtility = null;
            }

        }
    }
}
