/*
 * Two static helpers drive a card component that is created from a ProgID and called through
 * dynamic, late-bound calls. ProtectByCardID reads the ATRs of present cards and requires exactly
 * one card. It returns that card's ATR and a SHA1 hash of its card ID as protectCode.
 * WaitForRemove passes an ATR to the utility object's WaitForRemove and reports the result through
 * rv. Both methods signal failure by returning false with message set, not by throwing.
 */
using Nancy;
using System;
using Topshelf;
using Nancy.Hosting.Self;
using BrameroDTO;

namespace EvmeZa
{
    partial class TelroVo {
        /// <summary>
        /// Returns true only when exactly one card is present and it gives a non-empty card ID;
        /// code starts as NancyCodeDefault and becomes Atx_DEFAULT only on success.
        /// </summary>
        public static bool ProtectByCardID(out string atr, out string  protectCode,out string message, out string code)
        {
            Type atxClientType = null;
            dynamic atxClient = null;
            bool rv = false;
            atr = "";
            protectCode = "";
            message = "";
            code = Resource.NancyCodeDefault;
            try {
                atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (atxClientType == null) throw new Exception(Resource.GetAtxClientNullError);
                atxClient = Activator.CreateInstance(atxClientType);
                if (atxClient == null) throw new Exception(Resource.GetAtxClientNullError);
                // GetAtrs takes its argument by ref, so a placeholder object is passed; the
                // results are then read through cardAtrsLength and GetCardAtrAt.
                object atrs = new object();
                rv = atxClient.GetAtrs(ref atrs);
                if (!rv) { 
                    message = atxClient.GetErrorMessage();
                    code = atxClient.GetErrorCode();
                    return rv; }
                // Both zero cards and several cards fail here, and code keeps its default.
                if (atxClient.cardAtrsLength != 1) {
                    message = Resource.ProtectCountLimit;
                    return false;
                }
                atr = atxClient.GetCardAtrAt(0).ToString();
                var cardID = atxClient.GetCardID();
                if(cardID.Equals(""))
                {
                    message = Resource.NotSupportMessage;
                    return false;
                }
                // The same card ID always hashes to the same protect code.
                protectCode = BrameroUtility.SHA1(cardID);
                code = Resource.Atx_DEFAULT;
                return true;
            } 
            catch (Exception ex) {
                message = Resource.NancyError;
                message += ex.Message;
                return false; 
            }
            finally
            {
                // Runs on every return path, so the client is finalized even after an early
                // failure.
                if (atxClient != null) atxClient.Finalize();
                atxClient = null;    
            }
        }
        /// <summary>
        /// The return value only says whether the call completed; rv is false when WaitForRemove
        /// returns 10 and true for any other value.
        /// </summary>
        public static bool WaitForRemove(WaitForRemove inputData, out bool rv, out string message, out string code)
        {
            Type atxUtilityType = null;
            dynamic atxUtility = null;
            rv = false;
            message = "";
            code = Resource.NancyCodeDefault;
            try
            {
                atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (atxUtilityType == null) throw new Exception(Resource.GetAtxUtilityNullError);
                atxUtility = Activator.CreateInstance(atxUtilityType);
                if (atxUtility == null) throw new Exception(Resource.GetAtxUtilityNullError);
                var result = atxUtility.WaitForRemove(inputData.atr, 0, "");
                if(result == 10)
                {
                    rv = false;
                }
                else
                    rv = true;
                code = Resource.Atx_DEFAULT;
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
                // Only the reference is dropped here; Finalize is not called on the utility
                // object.
                atxUtility = null;
            }
        }
    }
}
