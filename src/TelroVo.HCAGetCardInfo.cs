/*
 * Reads a card through a component created at runtime from a ProgID, and returns its fields as a
 * JObject, with a success flag plus message and code out parameters. HCAGetCardInfo creates the
 * client and calls its read method. It rejects a card whose version is blank once "\x00" and
 * "\x01" are stripped, then adds the common fields and the fields for the card's type. Any
 * exception becomes a false return with a message built from Resource strings, and the client is
 * released in finally on every path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace EvmeZa
{
    partial class TelroVo
    {

        public static bool HCAGetCardInfo(out JObject HCAInfoJObj,out string message,out string code)
        {
            // Both locals are declared outside the try so the finally block can reach the client
            // even when creation or reading throws.
            Type type = null;
            dynamic AtxClient = null;
            // The out values are assigned before the try, so every exit path has them set, and
            // code starts at the default that only some failures replace.
            message = "";
            code = Resource.NancyCodeDefault;
            HCAInfoJObj = new JObject();
            try
            {
                type = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (type == null) throw new Exception(Resource.GetAtxClientNullError);
                // The client is dynamic, so each member call below binds at runtime; a member the
                // object lacks throws, and the catch turns that into a false return.
                AtxClient = Activator.CreateInstance(type);
                if (AtxClient == null) throw new Exception(Resource.GetAtxClientNullError);
                // The result is dynamic as well, so the negation on the next line is resolved at
                // runtime from whatever the client returns.
                dynamic isSuccess = AtxClient.ServiceHCAGetCardInfomationByPCSC();
                if (!isSuccess)
                {
                    // The client's error code is captured before throwing because the catch keeps
                    // it unless the message matches "null".
                    code = AtxClient.GetErrorCode();
                    throw new Exception(AtxClient.GetErrorMessage());
                }
                //cardVersion
                if (AtxClient.GetHCACardVersion().Replace("\x00", "").Replace("\x01", "") == "") throw new Exception(Resource.NotHCACard);
                // The code and funcName entries come first, and the card fields follow in a fixed
                // order.
                HCAInfoJObj.Add(MessageResource.Schema.code.ToString(), Resource.Atx_DEFAULT);
                HCAInfoJObj.Add(MessageResource.Schema.funcName.ToString(), "HCAGetCardInfo");
                HCAInfoJObj.Add(new JProperty(MessageResource.HCA.cardVersion.ToString(), AtxClient.GetHCACardVersion().Replace("\x00", "").Replace("\x01", "")));
                HCAInfoJObj.Add(new JProperty(MessageResource.HCA.cardType.ToString(), AtxClient.GetHCACardType().Replace("\x00", "").Replace("\x01", "")));
                HCAInfoJObj.Add(new JProperty(MessageResource.HCA.cardSN.ToString(), AtxClient.GetHCACardSN().Replace("\x00", "").Replace("\x01", "")));
                HCAInfoJObj.Add(new JProperty(MessageResource.HCA.issueDate.ToString(), AtxClient.GetHCAIssueDate().Replace("\x00", "").Replace("\x01", "")));
                HCAInfoJObj.Add(new JProperty(MessageResource.HCA.beginDate.ToString(), AtxClient.GetHCABeginDate().Replace("\x00", "").Replace("\x01", "")));
                HCAInfoJObj.Add(new JProperty(MessageResource.HCA.endDate.ToString(), AtxClient.GetHCAEndDate().Replace("\x00", "").Replace("\x01", "")));
                HCAInfoJObj.Add(new JProperty(MessageResource.HCA.keySize.ToString(), AtxClient.GetHCACardKeySize().Replace("\x00", "").Replace("\x01", "")));
                // Switches on the card type stripped like every field above, so a padded value such
                // as "0\x00" still matches its case.
                switch (AtxClient.GetHCACardType().Replace("\x00", "").Replace("\x01", ""))
                {

                    // Type "0" adds the hospital fields and type "1" adds the person fields.
                    case "0":
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalID.ToString(), AtxClient.GetHCAHospitalID().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalName.ToString(), AtxClient.GetHCAHospitalName().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalCardSequenceNumber.ToString(), AtxClient.GetHCAHospitalCardSequenceNumber().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalType1.ToString(), AtxClient.GetHCAHospitalType1().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalType2.ToString(), AtxClient.GetHCAHospitalType2().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalAddress.ToString(), AtxClient.GetHCAHospitalAddress().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalTel.ToString(), AtxClient.GetHCAHospitalTel().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.hospitalOwner.ToString(), AtxClient.GetHCAHospitalOwner().Replace("\x00", "").Replace("\x01", "")));
                        break;
                    case "1":
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.personCHTName.ToString(), AtxClient.GetHCAPersonCHTName().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.personENGName.ToString(), AtxClient.GetHCAPersonENGName().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.personSEX.ToString(), AtxClient.GetHCAPersonSEX().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.personBirthday.ToString(), AtxClient.GetHCAPersonBirthday().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.personID.ToString(), AtxClient.GetHCAPersonID().Replace("\x00", "").Replace("\x01", "")));
                        HCAInfoJObj.Add(new JProperty(MessageResource.HCA.personType.ToString(), AtxClient.GetHCAPersonType().Replace("\x00", "").Replace("\x01", "")));
                        break;
                    // Any other card type still returns true, carrying only the common fields
                    // added above.
                    default:
                        break;
                }

                return true;
            }

            catch (Exception ex)
            {
                message = Resource.GetHCACardInfoError;
                // IndexOf must be greater than zero, so "null" counts only after the first
                // character: "value null" matches, but "null value" does not.
                if (ex.Message.IndexOf("null") > 0)
                {
                    code= Resource.Atx_ERROR_NOT_SUPPORT_CARD;
                    message += Resource.NotHCACard;
                    message += ex.Message;
                    return false;
                }
                // These messages are wrapped in parentheses, and code keeps whatever value it had
                // when the exception was thrown.
                if (ex.Message.IndexOf("HCA error") > 0)
                {
                    message += "(" + ex.Message + ")";
                    return false;
                }
                message += ex.Message;
                return false;
                
            }
            finally
            {
                // This runs after the successful return as well as after every failure, so the
                // client is finalized once per call whenever it was created.
                if (AtxClient != null) AtxClient.Finalize();
                AtxClient = null;
            }
        }
    }
}
