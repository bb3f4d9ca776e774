/*
 * Builds a PKCS#7 signed structure through a late-bound COM component. Two types are resolved by
 * ProgID and instantiated, the signature and certificate strings are converted by the utility
 * object's BSTR_B64ToBin, and the client's EncodeP7 produces the result, which is read from its
 * p7SignedData property. Component failures return its own message and code, while exceptions
 * return a resource-prefixed message.
 */
using System;

namespace EvmeZa
{ 
    partial class TelroVo
    {
        /// <summary>
        /// Function yang digunakan untuk menandatangani dengan format PKCS#7-IETF
        /// </summary>
        /// <param name="inputData">Data yang akan ditandatangan beserta signature, sertifikat dan format PKCS#7</param>
        /// <param name="p7SignedData">Variabel untuk menampung hasil p7</param>
        /// <param name="message">Variabel untuk menampung pesan kesalahan</param>
        /// <param name="code">Variabel untuk menampung kode kesalahan</param>
        public static bool EncodeP7(BrameroDTO.EncodeP7 inputData, out string p7SignedData, out string message, out string code)
        {
            // Declared outside the try so the finally block can release them even when creation
            // fails partway.
            Type AtxClientType = null;
            dynamic AtxClient = null;
            Type AtxUtilityType = null;
            dynamic AtxUtility = null;
            p7SignedData = "";
            message = "";
            // Starts at the default code because the catch path never sets it.
            code = Resource.NancyCodeDefault;
            
            try
            {
                AtxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
                if (AtxClientType == null)
                    throw new Exception(Resource.GetAtxClientNullError);

                // Activate library AtxClient
                AtxClient = Activator.CreateInstance(AtxClientType);
                if (AtxClient == null)
                    throw new Exception(Resource.GetAtxClientNullError);


                // Activate library AtxUtilityType
                AtxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                if (AtxUtilityType == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);

                AtxUtility = Activator.CreateInstance(AtxUtilityType);
                if (AtxUtility == null)
                    throw new Exception(Resource.GetAtxUtilityNullError);


                // Calls are dynamic, so member names are bound at runtime and a missing member
                // throws into the catch below.
                dynamic encodeResult = AtxClient.EncodeP7(
                    inputData.content,
                    AtxUtility.BSTR_B64ToBin(inputData.signature),
                    AtxUtility.BSTR_B64ToBin(inputData.cert),
                    inputData.p7Format.ToString()
                    );

                // The negation is also resolved at runtime, so the component's return value must
                // convert to bool.
                if (!encodeResult)
                {
                    message = AtxClient.GetErrorMessage();
                    code = AtxClient.GetErrorCode();

                    return false;
                }

                p7SignedData = AtxClient.p7SignedData;
                // On success the code is still taken from the component rather than left at the
                // default.
                code = AtxClient.GetErrorCode();

                return true;
            }
            catch (Exception e)
            {
                // p7SignedData stays empty on this path.
                message = Resource.NancyError;
                message += e.Message;
                return false;
            }
            finally
            {
                // Memanggil destructor agar memutuskan hubungan Class Library
                if (AtxClient != null)
                    AtxClient.Finalize();

                // Only the client is finalized; the utility object's reference is simply dropped.
                AtxClient = null;
                AtxUtility = null;
            }
        }

    }
}
