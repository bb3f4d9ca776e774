using System;
using Newtonsoft.Json.Linq;

namespace EvmeZa {
	internal partial class TelroVo {
		/// <summary>
		/// This class take care on binding our AtxClient Object
		/// We will call the Ax and his method to get a valid signature and Certificate
		/// </summary>
		public static Boolean SignData(BrameroDTO.SignData inputData,
									   out String signature,
									   out String certificate,
									   out JObject certInfoObject,
									   out String message,
									   out String code) {
			
			// AtxClient sign management
			Type atxClientType = null;
			dynamic atxClient = null;
			Type atxCertificateType = null;
			dynamic atxCertificate = null;
			Type atxUtilityType = null;
			dynamic atxUtility = null;
			Boolean returnResult = false;

			signature = "";
			certificate = "";
			certInfoObject = new JObject();
			message = "";
			// Defaults keep every out value set, so callers get empty strings, an empty JObject
			// and the default code on any failure path.
			code = Resource.NancyCodeDefault;

			try {
				// Get the client control from environment.
				atxClientType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
				// A null type means the ProgID is not registered on this machine, so signing
				// cannot proceed.
				if (atxClientType == null) {
					throw new Exception(Resource.GetAtxClientNullError);
				}

				atxClient = Activator.CreateInstance(atxClientType);
				if (atxClient == null) {
					throw new Exception(Resource.GetAtxClientNullError);
				}

				// Get the certificate control from environment.
				atxCertificateType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
				if (atxCertificateType == null) {
					throw new Exception(Resource.GetAtxCertificateNullError);
				}

				atxCertificate = Activator.CreateInstance(atxCertificateType);
				if (atxCertificate == null) {
					throw new Exception(Resource.GetAtxCertificateNullError);
				}

				// Check if the utility control is loaded
				atxUtilityType = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
				if (atxUtilityType == null) {
					throw new Exception(Resource.GetAtxUtilityNullError);
				}
				atxUtility = Activator.CreateInstance(atxUtilityType);
				if (atxUtility == null) {
					throw new Exception(Resource.GetAtxUtilityNullError);
				}

				// --------------------------------------------------
				// ---------- Get set AtxClient operation -----------
				// --------------------------------------------------

				// Let's try to set the AtxClient signing algorithm
				atxClient.RSASignAlg(inputData.signAlg.Value);
				
				// Slot and handle are optional; when null, the client keeps whatever it already
				// has set.
				if (inputData.slot != null) {
					// Let's try to set the AtxClient slot
					atxClient.tokenSlot = inputData.slot.Value;
				}

				if (inputData.handle != null) {
					// Let's try to set the AtxClient handle
					atxClient.tokenHandle = inputData.handle.Value;
				}

				// Let's try to get the AtxClient signature
				if (!atxClient.ServiceSignData(inputData.pkcs11, inputData.ticket, inputData.pincode, inputData.sigFormat.Value)) {
					message = atxClient.GetErrorMessage();
					code = atxClient.GetErrorCode();
					// A failed signing call returns false with the component's own message and
					// code; the finally block still releases the client.
					return returnResult;
				}

				signature = atxClient.signature;
				// The certificates are converted to Base64 before being returned, and the same
				// text feeds the certificate control below.
				certificate = atxUtility.BSTR_BinToB64(atxClient.certificates);
				// -------------------------------------------------

				// -------------------------------------------------
				// -- If needed we can get certificate info for the return response --
				// ------ Get set AtxCertificate certificate info ------

				// Set Base64 cert
				atxCertificate.B64Cert = certificate;
				// Get cert infos
				certInfoObject = GetCertificateInfos(atxCertificate, atxUtility, certInfoObject, certificate, CERT_FMT_BASE64);
				// -------------------------------------------------

				code = atxClient.GetErrorCode();
				// Only this point reports success, after the signature, certificate and details
				// are all set.
				returnResult = true;
			} // Try
			catch (Exception x) {
				// Any exception, including a missing component, ends here: false is returned and
				// the message is the error prefix followed by the exception text.
				message = Resource.NancyError;
				message += x.Message;
			}
			finally {
				if (atxClient != null) {
					// Finalize is called only on the client object, and only when it was created.
					atxClient.Finalize();
				}
				atxClient = null;
				atxCertificate = null;
				atxUtility = null;
			} // Finally

			return returnResult;
		} // SignData - End
	} // TelroVo - End
}
