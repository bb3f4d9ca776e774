using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// This returns true only when the component reports success. The decrypted bytes are then
        /// converted to base64 by the utility object.
        /// </summary>
        public static bool DecodeBinaryByPfx(BrameroDTO.DecodeBinaryByPfx inputData, out string envDecodedData, out string message, out string code)
        {
            Type Bramero_ATXType = null;
            object Bramero_ATXObject = null;



            Type BrameroUtilityType = null;
            object BrameroUtilityObject = null;



            envDecodedData = "";
            message = "";
            // The out values start as empty strings and the default code, so callers get non-null
            // values on every return path.
            code = Resource.NancyCodeDefault;

            try
            {
                // A ProgID lookup returns null when the component is not registered, so a missing
                // installation shows up as this error rather than a COM exception.
                Bramero_ATXType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (Bramero_ATXType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // The utility object is created only after the client succeeds. A failure here
                // therefore still reaches the client's Finalize call.
                Bramero_ATXObject = (object)Activator.CreateInstance(Bramero_ATXType);

                if (Bramero_ATXObject == null)
                    throw new Exception(Resource.GetAtxClientNullError);


                BrameroUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (BrameroUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                BrameroUtilityObject = (object)Activator.CreateInstance(BrameroUtilityType);

                if (BrameroUtilityObject == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);


                //开始准备执行
                var result = Bramero_ATXType.InvokeMember
                    (
                        "DecodeByPfx",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,//以绑定方式
                        Bramero_ATXObject,//调用的实例化对象
                        new object[] { inputData.envData, inputData.pfxPath, inputData.pfxPwd, ((int)1).ToString() }
                    );

                // The component signals success through its return value. Its error message and
                // code are read from the same client instance that failed, so they must be fetched
                // before that instance is finalized.
                if (!Convert.ToBoolean(result))
                {

                    //获得错误信息
                    var GetErrorMessage = Bramero_ATXType.InvokeMember
                        (
                            "GetErrorMessage",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            Bramero_ATXObject,//调用的实例化对象
                            null 
                        );

                    message = (string)GetErrorMessage;


                    //获得错误代码
                    var GetErrorCode = Bramero_ATXType.InvokeMember
                        (
                            "GetErrorCode",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            Bramero_ATXObject,//调用的实例化对象
                            null
                        );

                    //返回错误代码
                    code = (string)GetErrorCode;





                    return false;
                }
                else
                {
                    //获得环境数据
                    var EnvDecodedData = BrameroUtilityType.InvokeMember
                        (
                            "BSTR_BinToB64",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            BrameroUtilityObject,//调用的实例化对象
                            new object[] { Bramero_ATXType.InvokeMember("envDecodedBinData",
                            System.Reflection.BindingFlags.GetProperty, null, Bramero_ATXObject, null) }//调用的参数数组
                        );
                    //返回 envDecodedData
                    envDecodedData = (string)EnvDecodedData;



                    //获得错误代码
                    var GetErrorCode = Bramero_ATXType.InvokeMember
                        (
                            "GetErrorCode",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,//以绑定方式
                            Bramero_ATXObject,//调用的实例化对象
                            null
                        );

                    //返回错误代码
                    code = (string)GetErrorCode;





                    return true;
                }

            }
            catch (Exception ex)
            {
                // Only the message changes here. The code keeps whatever it held when the
                // exception hit: the default, or a value already read from the component.
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                //释放不可控的资源
                if (Bramero_ATXObject != null)
                {
                    // This runs on every path once the client object exists, including after an
                    // exception, so the component's Finalize is always called before the reference
                    // is dropped. The utility object gets no such call.
                    Bramero_ATXType.InvokeMember(
                                "Finalize",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null,
                                Bramero_ATXObject,
                                null
                                );
                }

                //局部变量
                Bramero_ATXObject = null;
                BrameroUtilityObject = null;
            }

        }
    }
}
