using System;
using Newtonsoft.Json.Linq;

namespace EvmeZa {
	internal partial class TelroVo {
		/// <summary>
		/// This class take care on binding our asxAtx Object
		/// We will call the Ax and his method to get a valid signature and Certificate
		/// </summary>
		public static Boolean SignData(BrameroDTO.SignData inputData,
									   out String signature,
									   out String certificate,
									   out JObject certInfoObject,
									   out String message,
									   out String code) {
			
			// asxATX sign management
			Type asxAtxDocControl = null;
			dynamic obj = null;
			Type asxAtxCertControl = null;
			dynamic cert = null;
			Type asxAtxUtilityControl = null;
			dynamic asxAtxUtility = null;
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
				asxAtxDocControl = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxClient");
				// A null type means the ProgID is not registered on this machine, so signing
				// cannot proceed.
				if (asxAtxDocControl == null) {
					throw new Exception(Resource.GetAtxClientNullError);
				}

				obj = Activator.CreateInstance(asxAtxDocControl);
				if (obj == null) {
					throw new Exception(Resource.GetAtxClientNullError);
				}

				// Get the certificate control from environment.
				asxAtxCertControl = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxCertificate");
				if (asxAtxCertControl == null) {
					throw new Exception(Resource.GetAtxCertificateNullError);
				}

				cert = Activator.CreateInstance(asxAtxCertControl);
				if (cert == null) {
					throw new Exception(Resource.GetAtxCertificateNullError);
				}

				// Check if the utility control is loaded
				asxAtxUtilityControl = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
				if (asxAtxUtilityControl == null) {
					throw new Exception(Resource.GetAtxUtilityNullError);
				}
				asxAtxUtility = Activator.CreateInstance(asxAtxUtilityControl);
				if (asxAtxUtility == null) {
					throw new Exception(Resource.GetAtxUtilityNullError);
				}

				// --------------------------------------------------
				// ---------- Get set AtxClientAk operation ---------
				// --------------------------------------------------

				// Let's try to set asxAtxAk signing algorithm
				obj.RSASignAlg(inputData.signAlg.Value);
				
				// Slot and handle are optional; when null, the client keeps whatever it already
				// has set.
				if (inputData.slot != null) {
					// Let's try to set asxAtxAk slot
					obj.tokenSlot = inputData.slot.Value;
				}

				if (inputData.handle != null) {
					// Let's try to set asxAtxAk handle
					obj.tokenHandle = inputData.handle.Value;
				}

				// Let's try to get asxAtxAk signature
				if (!obj.ServiceSignData(inputData.pkcs11, inputData.ticket, inputData.pincode, inputData.sigFormat.Value)) {
					message = obj.GetErrorMessage();
					code = obj.GetErrorCode();
					// A failed signing call returns false with the component's own message and
					// code; the finally block still releases the client.
					return returnResult;
				}

				signature = obj.signature;
				// The certificates are converted to Base64 before being returned, and the same
				// text feeds the certificate control below.
				certificate = asxAtxUtility.BSTR_BinToB64(obj.certificates);
				// -------------------------------------------------

				// -------------------------------------------------
				// -- If needed we can get certificate info for the return response --
				// ------ Get set asxAtxCert certificate info ------

				// Set Base64 cert
				cert.B64Cert = certificate;
				// Get cert infos
				certInfoObject = GetCertificateInfos(cert, asxAtxUtility, certInfoObject, certificate, 1);
				// -------------------------------------------------

				code = obj.GetErrorCode();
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
				if (obj != null) {
					// Finalize is called only on the client object, and only when it was created.
					obj.Finalize();
				}
				obj = null;
				cert = null;
				asxAtxUtility = null;
			} // Finally

			return returnResult;
		} // SignData - End
	} // TelroVo - End
}
