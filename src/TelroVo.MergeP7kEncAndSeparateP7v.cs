/*
 * Binds a registered COM component by its ProgID at run time and calls its merge or separate
 * operation on three file paths taken from the input object. Each call creates a fresh instance,
 * returns success as a bool, and passes the component's error message and code back through out
 * parameters. Exceptions raised inside the try block are caught and turned into a false result
 * with a prefixed message. Whenever an instance was created, finally calls its Finalize.
 */
using System;
using BrameroDTO;

namespace EvmeZa
{
    partial class TelroVo
    {

        // merge p7k enc
        public static bool MergeP7kEnc(MergeP7kEnc inputData, out string message, out string code)
        {
            // Declared outside try so the finally block can still reach AtxClient when a later
            // step throws.
            Type comObjType = null;
            dynamic AtxClient = null;
            message = "";
            // A caught exception leaves code at this default, because the catch path never sets
            // it.
            code = Resource.NancyCodeDefault;

            try
            {
                //  instantiate the object (this is one "assumption")
                comObjType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                //  check for null type
                //  if it's null, means this object has not been registered
                if (comObjType == null)
                {
                    // Throwing sends the missing-registration case through the catch below, so the
                    // caller gets false with NancyError placed before this text.
                    throw new Exception(Resource.GetAtxClientNullError);
                }

                //  activate it
                AtxClient = Activator.CreateInstance(comObjType);

                // check client null 
                if (AtxClient == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }

                // merge
                var result = AtxClient.MergeP7kEnc(inputData.p7kPath, inputData.encPath, inputData.p7vPath);

                // check success
                if (!result)
                {
                    // Calls are late-bound through dynamic, so a member the component lacks fails
                    // at run time and is caught below like any other exception.
                    message = AtxClient.GetErrorMessage();
                    code = AtxClient.GetErrorCode();

                    return false;
                }

                // On success only the code is read and message stays empty.
                code = AtxClient.GetErrorCode();

                return true;
            }
            catch (Exception ex)
            {
                message = Resource.NancyError;

                // Joined with no separator, so the text is NancyError directly followed by
                // ex.Message.
                message = message + ex.Message;

                return false;
            }
            finally
            {
                // free the object
                if (AtxClient != null)
                {
                    // Runs on every exit from try, including the early false return and the catch,
                    // and is skipped when lookup or activation produced nothing.
                    AtxClient.Finalize();
                }
                AtxClient = null;
            }
        }

        // separate p7v
        public static bool SeparateP7v(SeparateP7v inputData, out string message, out string code)
        {
            // Same steps as MergeP7kEnc, but the component call takes the paths in the order
            // p7vPath, p7kPath, encPath.
            Type comObjType = null;
            dynamic AtxClient = null;
            message = "";
            code = Resource.NancyCodeDefault;

            try
            {
                //  instantiate the object (this is one "assumption")
                comObjType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");

                //  check for null type
                //  if it's null, means this object has not been registered
                if (comObjType == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }

                //  activate it
                AtxClient = Activator.CreateInstance(comObjType);

                // check client null 
                if (AtxClient == null)
                {
                    throw new Exception(Resource.GetAtxClientNullError);
                }

                // separate
                var result = AtxClient.SeparateP7v(inputData.p7vPath, inputData.p7kPath, inputData.encPath);

                // check success
                if (!result)
                {
                    // A false result reports the component's own message and code rather than
                    // NancyError.
                    message = AtxClient.GetErrorMessage();
                    code = AtxClient.GetErrorCode();

                    return false;
                }

                code = AtxClient.GetErrorCode();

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
                // free the object
                if (AtxClient != null)
                {
                    AtxClient.Finalize();
                }
                AtxClient = null;
            }
        }
    }
}
