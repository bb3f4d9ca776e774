/*
 * Both static methods resolve the COM ProgID "TelroVoAtx.AtxClient" to a type, create an instance
 * and call its members late-bound through dynamic. Results come back as a bool plus out
 * parameters. On any exception, message becomes Resource.NancyError followed by the exception
 * text, and code stays Resource.NancyCodeDefault unless the client's GetErrorCode already ran.
 * Each call creates its own instance, so no state is shared between calls.
 */
using System;

namespace EvmeZa
{
    partial class TelroVo
    {
        public TelroVo()
        {
        }

        /// <summary>
        /// If the client's LoadP11 returns false, this returns false with the client's own error
        /// message and code; on success only the code is copied and message stays empty.
        /// </summary>
        public static bool LoadP11(string p11, out string message, out string code)
        {
            Type type = null;
            dynamic obj = null;
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                type = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (type == null) throw new Exception(Resource.GetAtxClientNullError);
                obj = Activator.CreateInstance(type);
                if (obj == null) throw new Exception(Resource.GetAtxClientNullError);
                if (obj.LoadP11(p11) == false)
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
                message = message + ex.Message;
                return false;
            }
            finally
            {
                // Finalize is called on the client even when an exception was thrown after it was
                // created, then the reference is dropped.
                if (obj != null) obj.Finalize();
                obj = null;
            }
        }

        /// <summary>
        /// Success does not depend on any result from the client; version stays empty if creation
        /// or GetVersion throws, and the instance is only released, not finalized.
        /// </summary>
        public static bool GetVersion(out string version, out string message, out string code)
        {
            Type type = null;
            dynamic obj = null;
            version = "";
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                type = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (type == null) throw new Exception(Resource.GetAtxClientNullError);
                obj = Activator.CreateInstance(type);
                if (obj == null) throw new Exception(Resource.GetAtxClientNullError);
                version = obj.GetVersion();
                code = obj.GetErrorCode();
                return true;
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;
                message = message + ex.Message;
                return false;
            }
            finally
            {
                obj = null;
            }
        }

    }
}
