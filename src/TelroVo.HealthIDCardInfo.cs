/*
 * Reads a health IC card through a client object created at run time from a ProgID and called
 * late-bound. On success it fills the out JObject with a code, the function name and six card
 * fields, then returns true. Any failure (type lookup, instantiation, card read, a getter) is
 * caught and turned into a prefixed message with a false return. The client is finalized in every
 * case.
 */
using System;
using Newtonsoft.Json.Linq;

namespace EvmeZa
{
    partial class TelroVo
    {
        public static bool HealthIDCardInfo(out JObject HealthIDCardInfoJObj, out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;

            message = "";
            // Stays at this default unless the card read itself reports failure.
            code = Resource.NancyCodeDefault;

            // Created before the try so the out value is always set; if a getter throws, it keeps
            // the properties already added.
            HealthIDCardInfoJObj = new JObject();


            try
            {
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

                // The error code is read before throwing, because only the message survives into
                // the catch.
                if (!atxClient.ReadHealthIDCardInfo())
                {//讀取健保IC卡失敗,取得錯誤訊息
                    code = atxClient.GetErrorCode();
                    throw new Exception(atxClient.GetErrorMessage());
                }

                #region 成功

                //回傳格式
                HealthIDCardInfoJObj.Add(MessageResource.Schema.code.ToString(), Resource.Atx_DEFAULT); //代碼
                HealthIDCardInfoJObj.Add(MessageResource.Schema.funcName.ToString(), "HealthIDCardInfo"); //功能名稱

                // Each field has every NUL and U+0001 character removed before it is stored.
                HealthIDCardInfoJObj.Add(new JProperty(MessageResource.Health.serialNumber.ToString(), atxClient.GetHealthIDCardInfoSN().Replace("\0", "").Replace("\u0001", ""))); //卡序號
                HealthIDCardInfoJObj.Add(new JProperty(MessageResource.Health.name.ToString(), atxClient.GetHealthIDCardInfoName().Replace("\0", "").Replace("\u0001", ""))); //姓名
                HealthIDCardInfoJObj.Add(new JProperty(MessageResource.Health.personalID.ToString(), atxClient.GetHealthIDCardInfoPersonID().Replace("\0", "").Replace("\u0001", ""))); //身分證號
                HealthIDCardInfoJObj.Add(new JProperty(MessageResource.Health.birthday.ToString(), atxClient.GetHealthIDCardInfoBirthday().Replace("\0", "").Replace("\u0001", ""))); //生日
                HealthIDCardInfoJObj.Add(new JProperty(MessageResource.Health.sex.ToString(), atxClient.GetHealthIDCardInfoSEX().Replace("\0", "").Replace("\u0001", ""))); //性別
                HealthIDCardInfoJObj.Add(new JProperty(MessageResource.Health.issueDate.ToString(), atxClient.GetHealthIDCardInfoIssueDate().Replace("\0", "").Replace("\u0001", ""))); //發行日期
                #endregion

                return true;
            }
            catch (Exception e)
            {
                message = Resource.GetHealthIDCardInfoError;
                // The resource prefix followed by the exception text, e.g. the client's own error
                // message.
                message = message + e.Message;

                return false;
            }
            finally
            {
                // Runs after either return, so the client is released on success and failure
                // alike.
                if (atxClient != null)
                {
                    atxClient.Finalize();
                }
                atxClient = null;
            }

        }
    }
}
