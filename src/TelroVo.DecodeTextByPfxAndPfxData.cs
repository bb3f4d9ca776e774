/*
 * TelroVo atx封装.
 * 
 */

using System;
using BrameroDTO;

namespace EvmeZa
{
    partial class TelroVo
    {
        /// <summary>
        /// 使用签名证书/公钥证书解密客户端口令信封.
        /// <para>(使用签名证书或公钥证书的证书私钥解密客户端的口令信封)</para>
        /// <para>口令信封将加密时，返回源文.</para>
        /// <para>信封格式为cms格式.</para>        
        /// </summary>
        /// <param name="inputData">
        /// 输入数据
        /// </param>
        /// <param name="envDecodedData">
        /// 口令信封将加密时，返回源文.
        /// </param>        
        /// <param name="message">反馈消息</param>
        /// <param name="code">执行返回代码</param>
        /// <returns>成功返回true, 失败返回false</returns>
        public static bool DecodeTextByPfx(DecodeTextByPfx inputData, out string envDecodedData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            envDecodedData = "";
            message = "";
            // The code starts as the default value and the catch block never changes it, so any
            // exception leaves the caller with this default next to an error message.
            code = Resource.NancyCodeDefault;
            try
            {
                // The client class is resolved at runtime from its ProgID. A null result is turned
                // into an exception, so it ends up in the catch block like any other failure.
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);
                // A null instance is reported with the same resource message as a missing type, so
                // the caller cannot tell the two cases apart.
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // The call is late-bound through dynamic, so a wrong method name or argument shape
                // only fails at runtime and is caught below. The file path, password and the
                // string "1" are passed straight through.
                dynamic result = atxClient.DecodeByPfx(
                     inputData.envData,
                     inputData.pfxPath,
                     inputData.pfxPwd,
                     1.ToString());

                // The dynamic result is used as a bool. A value the runtime binder cannot treat as
                // bool throws, and the catch block reports it.
                if (!result)
                {
                    // The error text and code are read from the same client before the finally
                    // block releases it, which is why they are copied out here.
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();

                    return false;
                }
                else
                {
                    // On success the decoded text is read from a client property, so it must be
                    // read after DecodeByPfx has run on this instance.
                    envDecodedData = atxClient.envDecodedData;
                    code = atxClient.GetErrorCode();
                    return true;

                }
            }
            catch (Exception ex)
            {
                // The resource prefix is followed by the exception text, and this is the only
                // place where message gets a local text.
                message = Resource.NancyError;
                message = message + ex.Message;

                return false;
            }
            finally
            {
                // The finally block runs after every return above and releases the client through
                // its own Finalize method. The null check covers failures that happen before the
                // client was created.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
            }

        }

        /// <summary>
        /// 使用签名证书/公钥证书解密客户端口令信封
        /// <para>(使用签名证书或公钥证书的证书私钥解密客户端的口令信封)</para>
        /// <para>口令信封将加密时，返回源文.</para>
        /// <para>信封格式为cms格式.</para>        
        /// </summary>
        /// <param name="inputData">
        /// 输入数据
        /// </param>
        /// <param name="envDecodedData">
        /// 口令信封将加密时，返回源文.
        /// </param>        
        /// <param name="message">反馈消息</param>
        /// <param name="code">执行返回代码</param>
        /// <returns>成功返回true, 失败返回false</returns>
        public static bool DecodeTextByPfxData(DecodeTextByPfxData inputData, out string envDecodedData, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            envDecodedData = "";
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                atxClient = Activator.CreateInstance(atxClientType);

                if (atxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // This method matches DecodeTextByPfx except that it passes the pfx content rather
                // than a file path, and it calls DecodeByPFXData.
                dynamic result = atxClient.DecodeByPFXData(
                     inputData.envData,
                     inputData.pfx,
                     inputData.pfxPwd,
                     1.ToString());

                if (!result)
                {
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();

                    return false;
                }
                else
                {
                    // The decoded text comes from the same client property as in the path-based
                    // variant.
                    envDecodedData = atxClient.envDecodedData;
                    code = atxClient.GetErrorCode();
                    return true;

                }
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message = message + ex.Message;

                return false;
            }
            finally
            {
                // The client is released here on every path, as in the path-based variant.
                if (atxClient != null)
                    atxClient.Finalize();
                atxClient = null;
            }

        }
    }
}
