/*
 * Runs a local HTTP API on Nancy. Most POST routes hand a JSON request to one static TelroVo
 * operation, such as token, PFX, certificate, P7, envelope, file, card or wait functions, and a
 * few GET routes render HTML views. A Before hook runs ahead of every route and short-circuits the
 * request when the clock is past a fixed deadline or the caller is not local. A typical POST
 * handler deserializes the body into a route-specific DTO, rejects missing required strings
 * through NullParameterError, and fills defaults for optional fields, with IsKnownFormat and
 * GetSignAlgorithm normalizing format codes and hash names. It then calls TelroVo with out
 * parameters and, on success, serializes a JObject carrying code, funcName and the results; on
 * failure BrameroUtility.GenerateErrorMessage builds the reply from the returned message and code.
 * The two symmetric routes skip TelroVo, use CSharpEncryptHelper, and catch their own exceptions.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using BrameroDTO;

namespace EvmeZa
{
    /// <summary>
    /// Nancy creates this module and runs its constructor to register the hook and every route, so
    /// each endpoint exists only as a Get or Post assignment inside the constructor; the three
    /// private static helpers at the bottom are shared by those route lambdas.
    /// </summary>
    public class ExampleNancyModule : NancyModule
    {
        /// <summary>
        /// One static NLog logger named after this class. Only the GetCardID and GetCardType routes
        /// (Trace) and the two GetCertFromToken routes (Debug) write to it, so log output for other
        /// routes has to come from the code they call.
        /// </summary>
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The Before hook is attached before any route is registered. Because Nancy runs the
        /// Before pipeline ahead of whichever route matches, its checks guard every route below,
        /// including the views and the two plain root routes.
        /// </summary>
        public ExampleNancyModule()
        {
            // In Nancy's Before pipeline a non-null return value becomes the response and the
            // matched route is never invoked, while null lets processing continue; both refusal
            // messages below therefore replace the route's output entirely.
            this.Before += ctx =>
            {
                // DateTime.Now is local time, so the comparison below follows the machine's clock
                // and time zone setting; moving the clock forward past the deadline is enough to
                // trigger the refusal.
                DateTime nowTime = DateTime.Now;
                // The literal is parsed on every request with an exact pattern and the current
                // culture, because the provider is null. If the string and the pattern ever
                // stopped matching, ParseExact would throw a FormatException here and every
                // request would fail before reaching any route.
                DateTime deadLine = DateTime.ParseExact("29990101000000", "yyyyMMddHHmmss", null);
                // The comparison is strict, so a request at exactly the deadline instant still
                // passes. From the first moment after it, every route answers with
                // Resource.OutOfDate.
                if (nowTime > deadLine)
                    return Resource.OutOfDate;

                // Both checks have to agree before a request gets through: it is refused when
                // BrameroUtility.isLocalAddress rejects the client's UserHostAddress or when
                // Nancy's Request.IsLocal reports a remote request, so satisfying only one of the
                // two is not enough to reach a route.
                if (!BrameroUtility.isLocalAddress(Request.UserHostAddress) || !Request.IsLocal())
                    return Resource.AccessDeny;

                // Returning null tells Nancy that no early response was produced, so the matched
                // route handler runs next.
                return null;
            };

            // The {func} segment of the URL is captured as parameters.func and handed to
            // getslot.html through a funcModel. For example, GET /getslot/abc renders getslot.html
            // with model.func set to abc.
            Get["/getslot/{func}"] = parameters =>
            {
                funcModel model = new funcModel();
                // parameters is dynamic, so assigning parameters.func to model.func is bound at
                // run time, and a type mismatch would surface only when the route is hit.
                model.func = parameters.func;
                return View["getslot.html", model];
            };

            // Same capture-and-render pattern as /getslot/{func}; only the view file,
            // gethandle.html, differs.
            Get["/gethandle/{func}"] = parameters =>
            {
                funcModel model = new funcModel();
                model.func = parameters.func;
                return View["gethandle.html", model];
            };

            // Same capture-and-render pattern as /getslot/{func}, rendering protect.html with the
            // captured segment in model.func.
            Get["/protect/{func}"] = parameters =>
            {
                funcModel model = new funcModel();
                model.func = parameters.func;
                return View["protect.html", model];
            };

            // Same capture-and-render pattern as /getslot/{func}, rendering protectByCert.html.
            Get["/protectByCert/{func}"] = parameters =>
            {
                funcModel model = new funcModel();
                model.func = parameters.func;
                return View["protectByCert.html", model];
            };

            // Same capture-and-render pattern as /getslot/{func}, rendering func.html.
            Get["/func/{func}"] = parameters =>
            {
                funcModel model = new funcModel();
                model.func = parameters.func;
                return View["func.html", model];
            };

            // Renders detect.html with no model and no path parameter, unlike the five view routes
            // above.
            Get["/_BRAMERO/"] = _ => View["detect.html"];

            // Loads a library named by pkcs11. Only the pkcs11 string, not the whole DTO, goes to
            // TelroVo.LoadP11, and a successful reply carries nothing beyond code and funcName.
            Post["/LoadP11/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                // The request body is read as a string and deserialized straight into a LoadP11
                // DTO. Most POST routes below open with this same read-then-deserialize step
                // before any validation.
                LoadP11 input = JsonConvert.DeserializeObject<LoadP11>(Request.Body.AsString());
                // A null or empty pkcs11 ends the request before TelroVo is touched. The error
                // names the pkcs11 field and echoes the funcName the caller sent.
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                // TelroVo reports success through its bool return and fills errorMessage and code
                // through out parameters. The code is copied into the success reply as well as
                // into error replies.
                if (TelroVo.LoadP11(input.pkcs11, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                // On failure, the message and code set by TelroVo are combined with the caller's
                // funcName by BrameroUtility.GenerateErrorMessage, and its result becomes the
                // response body.
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Reads no request body at all. The funcName in both the success and the error reply
            // is the fixed text GetVersion, not anything the caller sent.
            Post["/GetVersion/"] = _ =>
            {
                string version = "";
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                if (TelroVo.GetVersion(out version, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), "GetVersion");
                    // The version string returned through the out parameter is added under the
                    // version key next to code and funcName.
                    response.Add(MessageResource.Schema.version.ToString(), version);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, "GetVersion");
            };

            // Reads a body only to check pkcs11 and pass the whole DTO on. The missing-pkcs11
            // error echoes input.funcName, while the success and failure replies below use the
            // fixed name GetCardID.
            Post["/GetCardID/"] = _ =>
            {
                // Logged at Trace level when the route starts, before the body is parsed, so it
                // appears even when deserialization or validation then fails.
                logger.Trace("GetCardID: Start.");
                string cardId = "";
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                GetCardID input = JsonConvert.DeserializeObject<GetCardID>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                // The whole GetCardID DTO is passed, so any other fields the caller sent reach
                // TelroVo unchanged.
                if (TelroVo.GetCardID(input, out cardId, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), "GetCardID");
                    response.Add(MessageResource.Schema.cardId.ToString(), cardId);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, "GetCardID");
            };

            // Takes no body and passes nothing but out parameters to TelroVo.GetCardType. The
            // funcName in both replies is the fixed text GetCardType.
            Post["/GetCardType/"] = _ =>
            {
                logger.Trace("GetCardType: Start.");
                string cardType = "";
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                if (TelroVo.GetCardType(out cardType, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), "GetCardType");
                    response.Add(MessageResource.Schema.cardType.ToString(), cardType);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, "GetCardType");
            };

            // Queries slot information from one or more libraries listed in pkcs11. It collects
            // the successful results into one array and tolerates failures that mention Smart
            // Card.
            Post["/GetSlotInfo/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                GetSlotInfo input = JsonConvert.DeserializeObject<GetSlotInfo>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                // pkcs11 may list several libraries separated by commas, and each piece is queried
                // on its own. Split keeps empty pieces and surrounding spaces, so "a.dll,,b.dll"
                // yields three entries, one of them empty, and "a.dll, b.dll" yields " b.dll" with
                // a leading space.
                string[] libraries = input.pkcs11.Split(new char[] { ',' });
                // slotCount counts the libraries that answered successfully. It alone decides
                // between the success reply and the SlotMissedError reply after the loop.
                int slotCount = 0;
                // slotsInfo gathers one entry per successful library, in the order the libraries
                // were listed.
                JArray slotsInfo = new JArray();
                JObject slotInfo = new JObject();
                foreach (string library in libraries)
                {
                    // Each library string is passed as is. A successful call contributes the
                    // slotInfo object it returned through the out parameter.
                    if (TelroVo.GetSlotInfo(library, out slotInfo, out errorMessage, out code))
                    {
                        slotCount++;
                        slotsInfo.Add(slotInfo);
                    }
                    else
                    {
                        // A failure whose message contains the text Smart Card is treated as a
                        // library with no usable slot, and the loop moves on. The search is
                        // case-sensitive, so a message worded differently stops the whole request.
                        if (errorMessage.IndexOf("Smart Card") >= 0)
                            continue;
                        // Any other failure ends the request immediately with that library's
                        // message and code; slots already gathered from earlier libraries are
                        // discarded.
                        return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
                    }
                }

                // Example: for "a.dll,b.dll" where a.dll fails with a Smart Card message and b.dll
                // succeeds, slotCount is 1 and slotsInfo holds only b.dll's entry.
                if (slotCount > 0)
                {
                    // code holds whatever the last TelroVo.GetSlotInfo call set. When the last
                    // library in the list was a skipped one, that is the skipped library's code
                    // rather than the successful one's.
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.slotsInfo.ToString(), slotsInfo);
                    return JsonConvert.SerializeObject(response);
                }
                // Reached when no library succeeded, for example when every entry failed with a
                // Smart Card message. The reply uses Resource.SlotMissedError with the code from
                // the last call made.
                return BrameroUtility.GenerateErrorMessage(Resource.SlotMissedError, code, input.funcName);
            };

            // Returns handle information for the token library in pkcs11 as a JArray under the
            // handleInfo key.
            Post["/GetHandleInfo/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                GetHandleInfo input = JsonConvert.DeserializeObject<GetHandleInfo>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                // A missing keyUsage becomes 0 before the DTO is handed on, so
                // TelroVo.GetHandleInfo is never given a null keyUsage; explicit values are passed
                // through without range checks.
                if (!input.keyUsage.HasValue) input.keyUsage = 0;
                JArray handleInfo = new JArray();
                if (TelroVo.GetHandleInfo(input, out handleInfo, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.handleInfo.ToString(), handleInfo);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Signs with a token reached through pkcs11. It returns the signature together with
            // the signing certificate and its attributes.
            Post["/SignData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string signature = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                SignData input = JsonConvert.DeserializeObject<SignData>(Request.Body.AsString());
                // pkcs11 is checked before ticket, so a body missing both reports pkcs11.
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.ticket))
                    return NullParameterError(MessageResource.Schema.ticket.ToString(), input.funcName);

                // Only null is replaced, and an explicit empty pincode is kept. Either way TelroVo
                // receives a non-null string.
                if (input.pincode == null) input.pincode = "";
                // IsKnownFormat accepts only 0 and 1, so a missing sigFormat or any other value,
                // say 5, is replaced with 1 before signing.
                if (!IsKnownFormat(input.sigFormat)) input.sigFormat = 1;
                // The SHA1 default must be set before GetSignAlgorithm runs. That method maps null
                // to no algorithm, so without this line a request that simply omitted hashAlg
                // would be rejected.
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                // Any signAlg the caller sent is overwritten, since signAlg is derived solely from
                // hashAlg; for example "SHA256" yields 208 and the default "SHA1" yields 203.
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                // An unrecognized hash name, including lowercase "sha256", stops here with
                // Resource.NotSupportAlgorithm and Resource.NancyCodeDefault. TelroVo is never
                // called in that case.
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                // The whole normalized DTO goes to TelroVo.SignData, which fills the signature,
                // certificate and attributes through out parameters.
                if (TelroVo.SignData(input, out signature, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.signature.ToString(), signature);
                    // The certificate and its attributes use keys from
                    // MessageResource.Certificate, while the other reply keys come from
                    // MessageResource.Schema.
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same flow as SignData, but the key comes from a PFX file path and password instead
            // of pkcs11, and there is no pincode handling.
            Post["/SignDataByPfx/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string signature = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                SignDataByPfx input = JsonConvert.DeserializeObject<SignDataByPfx>(Request.Body.AsString());
                // Fields are validated in the order pfxPath, pfxPwd, ticket, which decides which
                // field is named when several are missing at once.
                if (string.IsNullOrEmpty(input.pfxPath))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.ticket))
                    return NullParameterError(MessageResource.Schema.ticket.ToString(), input.funcName);

                // The same normalization as in SignData follows: sigFormat falls back to 1,
                // hashAlg to SHA1, and signAlg is derived from hashAlg.
                if (!IsKnownFormat(input.sigFormat)) input.sigFormat = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                if (TelroVo.SignDataByPfx(input, out signature, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.signature.ToString(), signature);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Differs from SignDataByPfx only in taking the PFX content in the pfx field rather
            // than a path, and in calling TelroVo.SignDataByPfxData.
            Post["/SignDataByPfxData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string signature = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                SignDataByPfxData input = JsonConvert.DeserializeObject<SignDataByPfxData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pfx))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.ticket))
                    return NullParameterError(MessageResource.Schema.ticket.ToString(), input.funcName);

                // Same format, hash and signAlg defaults as the other signing routes, applied in
                // the same order.
                if (!IsKnownFormat(input.sigFormat)) input.sigFormat = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                if (TelroVo.SignDataByPfxData(input, out signature, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.signature.ToString(), signature);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Produces P7 signed data from a token and also returns the raw signature, certificate
            // and attributes. Its output format comes from p7Format rather than sigFormat.
            Post["/EncodeP7SignedData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string p7SignedData = "";
                string signature = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                EncodeP7SignedData input = JsonConvert.DeserializeObject<EncodeP7SignedData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.ticket))
                    return NullParameterError(MessageResource.Schema.ticket.ToString(), input.funcName);

                // As in SignData, a null pincode becomes empty so TelroVo gets a non-null string.
                if (input.pincode == null) input.pincode = "";
                // p7Format follows the same rule as sigFormat: anything other than 0 or 1, or a
                // missing value, becomes 1.
                if (!IsKnownFormat(input.p7Format)) input.p7Format = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                // Six results come back through out parameters; all six are added to the reply on
                // success.
                if (TelroVo.EncodeP7SignedData(input, out p7SignedData, out signature, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.p7SignedData.ToString(), p7SignedData);
                    response.Add(MessageResource.Schema.signature.ToString(), signature);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // PFX-file variant of EncodeP7SignedData. It checks ticket first, then pfxPath and
            // pfxPwd, the reverse of SignDataByPfx's order, so a body missing everything reports
            // ticket.
            Post["/EncodeP7SignedDataByPfx/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string p7SignedData = "";
                string signature = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                EncodeP7SignedDataByPfx input = JsonConvert.DeserializeObject<EncodeP7SignedDataByPfx>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.ticket))
                    return NullParameterError(MessageResource.Schema.ticket.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPath))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                // The p7Format, hashAlg and signAlg defaults match EncodeP7SignedData.
                if (!IsKnownFormat(input.p7Format)) input.p7Format = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                if (TelroVo.EncodeP7SignedDataByPfx(input, out p7SignedData, out signature, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.p7SignedData.ToString(), p7SignedData);
                    response.Add(MessageResource.Schema.signature.ToString(), signature);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // PFX-content variant of EncodeP7SignedData, reading the PFX from the pfx field;
            // validation runs ticket, pfx, then pfxPwd.
            Post["/EncodeP7SignedDataByPfxData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string p7SignedData = "";
                string signature = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                EncodeP7SignedDataByPfxData input = JsonConvert.DeserializeObject<EncodeP7SignedDataByPfxData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.ticket))
                    return NullParameterError(MessageResource.Schema.ticket.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfx))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (!IsKnownFormat(input.p7Format)) input.p7Format = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                if (TelroVo.EncodeP7SignedDataByPfxData(input, out p7SignedData, out signature, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.p7SignedData.ToString(), p7SignedData);
                    response.Add(MessageResource.Schema.signature.ToString(), signature);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Takes an existing P7 in oldP7 and returns a new one in p7SignedData. oldP7Format and
            // newP7Format are normalized separately, each to 1 when it is not 0 or 1.
            Post["/AddP7SignedData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string p7SignedData = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                AddP7SignedData input = JsonConvert.DeserializeObject<AddP7SignedData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                // IsNullOrEmpty only matters for null here, because an empty pincode is replaced
                // with another empty string.
                if (string.IsNullOrEmpty(input.pincode)) input.pincode = "";
                // oldP7 is checked after pkcs11, so a body lacking both reports pkcs11.
                if (string.IsNullOrEmpty(input.oldP7))
                    return NullParameterError(MessageResource.Schema.oldP7.ToString(), input.funcName);

                // The two formats are independent: for example oldP7Format 0 with newP7Format 7
                // becomes 0 and 1.
                if (!IsKnownFormat(input.oldP7Format)) input.oldP7Format = 1;
                if (!IsKnownFormat(input.newP7Format)) input.newP7Format = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                // Unlike EncodeP7SignedData there is no separate signature output; the reply holds
                // the new P7, the certificate and its attributes.
                if (TelroVo.AddP7SignedData(input, out p7SignedData, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.p7SignedData.ToString(), p7SignedData);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // PFX-file variant of AddP7SignedData; pfxPath, pfxPwd and oldP7 are required, in that
            // order.
            Post["/AddP7SignedDataByPfx/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string p7SignedData = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                AddP7SignedDataByPfx input = JsonConvert.DeserializeObject<AddP7SignedDataByPfx>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pfxPath))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.oldP7))
                    return NullParameterError(MessageResource.Schema.oldP7.ToString(), input.funcName);

                if (!IsKnownFormat(input.oldP7Format)) input.oldP7Format = 1;
                if (!IsKnownFormat(input.newP7Format)) input.newP7Format = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                if (TelroVo.AddP7SignedDataByPfx(input, out p7SignedData, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.p7SignedData.ToString(), p7SignedData);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // PFX-content variant of AddP7SignedData, reading the PFX from pfx instead of a path.
            Post["/AddP7SignedDataByPfxData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string p7SignedData = "";
                string certificate = "";
                JObject attributes = new JObject();
                JObject response = new JObject();
                AddP7SignedDataByPfxData input = JsonConvert.DeserializeObject<AddP7SignedDataByPfxData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pfx))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.oldP7))
                    return NullParameterError(MessageResource.Schema.oldP7.ToString(), input.funcName);

                if (!IsKnownFormat(input.oldP7Format)) input.oldP7Format = 1;
                if (!IsKnownFormat(input.newP7Format)) input.newP7Format = 1;
                if (string.IsNullOrEmpty(input.hashAlg)) input.hashAlg = "SHA1";
                input.signAlg = GetSignAlgorithm(input.hashAlg);
                if (!input.signAlg.HasValue)
                    return BrameroUtility.GenerateErrorMessage(Resource.NotSupportAlgorithm, Resource.NancyCodeDefault, input.funcName);

                if (TelroVo.AddP7SignedDataByPfxData(input, out p7SignedData, out certificate, out attributes, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.p7SignedData.ToString(), p7SignedData);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificate);
                    response.Add(MessageResource.Certificate.Attributes.ToString(), attributes);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Reads certificates from a token. Unlike most routes it logs its input and checks for
            // a null DTO before using it.
            Post["/GetCertFromToken/"] = _ =>
            {
                // The body is kept in a local so its length can be logged before it is
                // deserialized.
                string body = Request.Body.AsString();
                // Only the length of the body is written to the log, not its content.
                logger.Debug("GetCertFromToken Request.Body length = " + body.Length);
                string errorMessage = "";
                string code = "";
                JArray certificates = null;
                JObject response = new JObject();
                // JsonConvert returns null for an empty body or a literal null, which is why input
                // is tested before any of its fields are used.
                GetCertFromToken input = JsonConvert.DeserializeObject<GetCertFromToken>(body);
                // With no DTO there is no caller funcName to echo, so the error uses the fixed
                // name GetCertFromToken and reports pkcs11 as the missing field.
                if (input == null)
                {
                    logger.Debug("GetCertFromToken inputData = null");
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), "GetCertFromToken");
                }
                else
                {
                    logger.Debug("GetCertFromToken inputData.funcName = " + input.funcName);
                    logger.Debug("GetCertFromToken inputData.pkcs11 = " + input.pkcs11);
                }
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                // As in AddP7SignedData, only a null pincode actually changes here.
                if (string.IsNullOrEmpty(input.pincode)) input.pincode = "";
                // certType defaults to 0 and certNo to -1 when absent, so TelroVo always receives
                // values for both.
                if (!input.certType.HasValue) input.certType = 0;
                if (!input.certNo.HasValue) input.certNo = -1;
                // certFormat follows the shared rule: anything other than 0 or 1 becomes 1.
                if (!IsKnownFormat(input.certFormat)) input.certFormat = 1;

                if (TelroVo.GetCertFromToken(input, out certificates, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    // The certificate list is a JArray stored under the certificate key, the same
                    // key the signing routes use for a single certificate string.
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificates);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Mirrors GetCertFromToken without any pincode field. It logs the full body rather
            // than just its length.
            Post["/GetCertFromTokenWithoutPincode/"] = _ =>
            {
                string body = Request.Body.AsString();
                logger.Debug("GetCertFromTokenWithoutPincode Request.Body = " + body);
                string errorMessage = "";
                string code = "";
                JArray certificates = null;
                JObject response = new JObject();
                GetCertFromTokenWithoutPincode input = JsonConvert.DeserializeObject<GetCertFromTokenWithoutPincode>(body);
                if (input == null)
                {
                    logger.Debug("GetCertFromTokenWithoutPincode inputData = null");
                    // As in GetCertFromToken, a null DTO is reported as a missing pkcs11 under the
                    // fixed route name.
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), "GetCertFromTokenWithoutPincode");
                }
                else
                {
                    logger.Debug("GetCertFromTokenWithoutPincode inputData.funcName = " + input.funcName);
                    logger.Debug("GetCertFromTokenWithoutPincode inputData.pkcs11 = " + input.pkcs11);
                }
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                // Same certType, certNo and certFormat defaults as GetCertFromToken.
                if (!input.certType.HasValue) input.certType = 0;
                if (!input.certNo.HasValue) input.certNo = -1;
                if (!IsKnownFormat(input.certFormat)) input.certFormat = 1;

                if (TelroVo.GetCertFromTokenWithoutPincode(input, out certificates, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificates);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Reads certificates from a PFX file. The path and password are required, and
            // certFormat is the only optional field.
            Post["/GetCertFromPfx/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JArray certificates = null;
                JObject response = new JObject();
                GetCertFromPfx input = JsonConvert.DeserializeObject<GetCertFromPfx>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pfxPath))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (!IsKnownFormat(input.certFormat)) input.certFormat = 1;

                if (TelroVo.GetCertFromPfx(input, out certificates, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificates);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same as GetCertFromPfx but takes the PFX content in pfx rather than a file path.
            Post["/GetCertFromPfxData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JArray certificates = null;
                JObject response = new JObject();
                GetCertFromPfxData input = JsonConvert.DeserializeObject<GetCertFromPfxData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pfx))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (!IsKnownFormat(input.certFormat)) input.certFormat = 1;

                if (TelroVo.GetCertFromPfxData(input, out certificates, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificates);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Decodes a caller-supplied certificate given in cert, which is required; certFormat
            // falls back to 1.
            Post["/DecodeCertificate/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject certificateInfo = new JObject();
                JObject response = new JObject();
                DecodeCertificate input = JsonConvert.DeserializeObject<DecodeCertificate>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.cert))
                    return NullParameterError(MessageResource.Certificate.cert.ToString(), input.funcName);

                if (!IsKnownFormat(input.certFormat)) input.certFormat = 1;

                if (TelroVo.DecodeCertificate(input, out certificateInfo, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    // Merge copies the properties of certificateInfo into the top level of the
                    // reply next to code and funcName, instead of nesting them under one key.
                    response.Merge(certificateInfo);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Envelopes data for the certificates in certList. Both fields are required and passed
            // unchanged, and the result goes under envEncodedData.
            Post["/EncodeBinaryByCert/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string encodedData = "";
                JObject response = new JObject();
                EncodeBinaryByCert input = JsonConvert.DeserializeObject<EncodeBinaryByCert>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.certList))
                    return NullParameterError(MessageResource.Schema.certlist.ToString(), input.funcName);

                if (TelroVo.EncodeBinaryByCert(input, out encodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envEncodedData.ToString(), encodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Works on files, so the reply carries only code and funcName. inputPath and certPath
            // are required.
            Post["/EncodeFileByCert/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                EncodeFileByCert input = JsonConvert.DeserializeObject<EncodeFileByCert>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.inputPath))
                    return NullParameterError(MessageResource.Schema.inputPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.certPath))
                    return NullParameterError(MessageResource.Schema.certPath.ToString(), input.funcName);

                // An absent outputPath becomes an empty string so TelroVo never receives null for
                // it.
                if (string.IsNullOrEmpty(input.outputPath)) input.outputPath = "";
                // cmsDataType defaults to 0 and secretKeyAlg to 1 only when omitted. Explicit
                // values are passed through without range checks.
                if (!input.cmsDataType.HasValue) input.cmsDataType = 0;
                if (!input.secretKeyAlg.HasValue) input.secretKeyAlg = 1;

                if (TelroVo.EncodeFileByCert(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same required fields and reply shape as EncodeBinaryByCert; only the TelroVo method
            // differs.
            Post["/EncodeTextByCert/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string encodedData = "";
                JObject response = new JObject();
                EncodeTextByCert input = JsonConvert.DeserializeObject<EncodeTextByCert>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.certList))
                    return NullParameterError(MessageResource.Schema.certlist.ToString(), input.funcName);

                if (TelroVo.EncodeTextByCert(input, out encodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envEncodedData.ToString(), encodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Decrypts enveloped data with a token. pkcs11 is checked first, pincode is defaulted,
            // and then envData is required.
            Post["/DecodeBinaryByToken/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeBinaryByToken input = JsonConvert.DeserializeObject<DecodeBinaryByToken>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                if (input.pincode == null) input.pincode = "";
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);

                if (TelroVo.DecodeBinaryByToken(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    // The decoded result goes under envDecodedData, the counterpart of
                    // envEncodedData in the encode routes.
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // File variant of token decoding. It requires pkcs11 and inputPath, normalizes
            // outputPath and pincode to empty strings, and replies with code and funcName only.
            Post["/DecodeFileByToken/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                DecodeFileByToken input = JsonConvert.DeserializeObject<DecodeFileByToken>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.inputPath))
                    return NullParameterError(MessageResource.Schema.inputPath.ToString(), input.funcName);

                if (string.IsNullOrEmpty(input.outputPath)) input.outputPath = "";
                if (input.pincode == null) input.pincode = "";

                if (TelroVo.DecodeFileByToken(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same checks and reply shape as DecodeBinaryByToken; only the TelroVo method differs.
            Post["/DecodeTextByToken/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeTextByToken input = JsonConvert.DeserializeObject<DecodeTextByToken>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                if (input.pincode == null) input.pincode = "";
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);

                if (TelroVo.DecodeTextByToken(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Decrypts with a PFX file. envData is checked first, then pfxPath and pfxPwd.
            Post["/DecodeBinaryByPfx/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeBinaryByPfx input = JsonConvert.DeserializeObject<DecodeBinaryByPfx>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPath))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (TelroVo.DecodeBinaryByPfx(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // PFX-content variant of DecodeBinaryByPfx, reading the PFX from the pfx field.
            Post["/DecodeBinaryByPfxData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeBinaryByPfxData input = JsonConvert.DeserializeObject<DecodeBinaryByPfxData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfx))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (TelroVo.DecodeBinaryByPfxData(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same checks as DecodeBinaryByPfx, calling TelroVo.DecodeTextByPfx.
            Post["/DecodeTextByPfx/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeTextByPfx input = JsonConvert.DeserializeObject<DecodeTextByPfx>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPath))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (TelroVo.DecodeTextByPfx(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same checks as DecodeBinaryByPfxData, calling TelroVo.DecodeTextByPfxData.
            Post["/DecodeTextByPfxData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeTextByPfxData input = JsonConvert.DeserializeObject<DecodeTextByPfxData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfx))
                    return NullParameterError(MessageResource.PFX.pfxPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (TelroVo.DecodeTextByPfxData(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Password-based envelope encryption. data and password are required.
            Post["/EncodeBinaryByPwd/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string encodedData = "";
                JObject response = new JObject();
                EncodeBinaryByPwd input = JsonConvert.DeserializeObject<EncodeBinaryByPwd>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.password))
                    return NullParameterError(MessageResource.Schema.password.ToString(), input.funcName);

                // algorithm becomes 11 only when it is omitted. Any explicit value, including 0,
                // is passed through unchecked.
                if (!input.algorithm.HasValue) input.algorithm = 11;

                if (TelroVo.EncodeBinaryByPwd(input, out encodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envEncodedData.ToString(), encodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same checks and algorithm default as EncodeBinaryByPwd, calling
            // TelroVo.EncodeTextByPwd.
            Post["/EncodeTextByPwd/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string encodedData = "";
                JObject response = new JObject();
                EncodeTextByPwd input = JsonConvert.DeserializeObject<EncodeTextByPwd>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.password))
                    return NullParameterError(MessageResource.Schema.password.ToString(), input.funcName);

                if (!input.algorithm.HasValue) input.algorithm = 11;

                if (TelroVo.EncodeTextByPwd(input, out encodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envEncodedData.ToString(), encodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // The decode side defaults nothing. Only envData and password are required, and any
            // algorithm is left to TelroVo.
            Post["/DecodeBinaryByPwd/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeBinaryByPwd input = JsonConvert.DeserializeObject<DecodeBinaryByPwd>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.password))
                    return NullParameterError(MessageResource.Schema.password.ToString(), input.funcName);

                if (TelroVo.DecodeBinaryByPwd(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same checks as DecodeBinaryByPwd, calling TelroVo.DecodeTextByPwd.
            Post["/DecodeTextByPwd/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string decodedData = "";
                JObject response = new JObject();
                DecodeTextByPwd input = JsonConvert.DeserializeObject<DecodeTextByPwd>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.password))
                    return NullParameterError(MessageResource.Schema.password.ToString(), input.funcName);

                if (TelroVo.DecodeTextByPwd(input, out decodedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Reads a file and returns its content under fileContent. filePath is required, and
            // fileFormat falls back to 1.
            Post["/ReadBinaryFile/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string fileContent = "";
                JObject response = new JObject();
                ReadBinaryFile input = JsonConvert.DeserializeObject<ReadBinaryFile>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.filePath))
                    return NullParameterError(MessageResource.Schema.filePath.ToString(), input.funcName);

                if (!IsKnownFormat(input.fileFormat)) input.fileFormat = 1;

                // The same TelroVo.ReadFile name is called with a ReadBinaryFile DTO here and with
                // a ReadTextFile DTO in the next route.
                if (TelroVo.ReadFile(input, out fileContent, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.fileContent.ToString(), fileContent);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Unlike ReadBinaryFile there is no fileFormat normalization here; the DTO goes on as
            // deserialized apart from the filePath check.
            Post["/ReadTextFile/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string fileContent = "";
                JObject response = new JObject();
                ReadTextFile input = JsonConvert.DeserializeObject<ReadTextFile>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.filePath))
                    return NullParameterError(MessageResource.Schema.filePath.ToString(), input.funcName);

                if (TelroVo.ReadFile(input, out fileContent, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.fileContent.ToString(), fileContent);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Writes data to filePath, both required, with fileFormat falling back to 1. The reply
            // carries only code and funcName.
            Post["/WriteBinaryFile/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                WriteBinaryFile input = JsonConvert.DeserializeObject<WriteBinaryFile>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.filePath))
                    return NullParameterError(MessageResource.Schema.filePath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);

                if (!IsKnownFormat(input.fileFormat)) input.fileFormat = 1;

                if (TelroVo.WriteFile(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Text counterpart of WriteBinaryFile, with no fileFormat normalization; the
            // TelroVo.WriteFile name is reused with a WriteTextFile DTO.
            Post["/WriteTextFile/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                WriteTextFile input = JsonConvert.DeserializeObject<WriteTextFile>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.filePath))
                    return NullParameterError(MessageResource.Schema.filePath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);

                if (TelroVo.WriteFile(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Builds P7 signed data from a content, signature and cert supplied by the caller. All
            // three are required and checked in that order, and p7Format falls back to 1.
            Post["/EncodeP7/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string p7SignedData = "";
                JObject response = new JObject();
                EncodeP7 input = JsonConvert.DeserializeObject<EncodeP7>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.content))
                    return NullParameterError(MessageResource.Schema.content.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.signature))
                    return NullParameterError(MessageResource.Schema.signature.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.cert))
                    return NullParameterError(MessageResource.Certificate.cert.ToString(), input.funcName);

                if (!IsKnownFormat(input.p7Format)) input.p7Format = 1;

                if (TelroVo.EncodeP7(input, out p7SignedData, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.p7SignedData.ToString(), p7SignedData);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Splits a P7 given in p7 into its content and its certificates. The certificates come
            // back as a JArray under the certificate key.
            Post["/DecodeP7/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string content = "";
                JArray certificates = null;
                JObject response = new JObject();
                DecodeP7 input = JsonConvert.DeserializeObject<DecodeP7>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.p7))
                    return NullParameterError(MessageResource.Schema.p7.ToString(), input.funcName);

                if (!IsKnownFormat(input.p7Format)) input.p7Format = 1;

                if (TelroVo.DecodeP7(input, out content, out certificates, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.content.ToString(), content);
                    response.Add(MessageResource.Certificate.certificate.ToString(), certificates);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Verifies a P7. Success is signalled by code alone, with no verification details in
            // the reply.
            Post["/VerifyP7/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                VerifyP7 input = JsonConvert.DeserializeObject<VerifyP7>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.p7))
                    return NullParameterError(MessageResource.Schema.p7.ToString(), input.funcName);

                // isVerifyCert defaults to false and rootCert to an empty string, so an omitted
                // rootCert reaches TelroVo as empty rather than null.
                if (!input.isVerifyCert.HasValue) input.isVerifyCert = false;
                if (string.IsNullOrEmpty(input.rootCert)) input.rootCert = "";
                if (!IsKnownFormat(input.p7Format)) input.p7Format = 1;

                if (TelroVo.VerifyP7(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Hashes data; the digest goes under hashValue.
            Post["/DigestData/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string hashValue = "";
                JObject response = new JObject();
                DigestData input = JsonConvert.DeserializeObject<DigestData>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);

                // algorithm defaults to 0 when omitted.
                if (!input.algorithm.HasValue) input.algorithm = 0;
                // Unlike every other IsKnownFormat use, a missing or unknown hashFormat here
                // becomes 0, not 1.
                if (!IsKnownFormat(input.hashFormat)) input.hashFormat = 0;

                if (TelroVo.DigestData(input, out hashValue, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.hashValue.ToString(), hashValue);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Combines files named by three paths, all of them required and checked in the order
            // p7kPath, encPath, p7vPath. The reply carries only code and funcName.
            Post["/MergeP7kEnc/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                MergeP7kEnc input = JsonConvert.DeserializeObject<MergeP7kEnc>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.p7kPath))
                    return NullParameterError(MessageResource.Schema.p7kPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.encPath))
                    return NullParameterError(MessageResource.Schema.encPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.p7vPath))
                    return NullParameterError(MessageResource.Schema.p7vPath.ToString(), input.funcName);

                if (TelroVo.MergeP7kEnc(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Takes the same three path fields, checked in the same order as MergeP7kEnc, and
            // calls TelroVo.SeparateP7v.
            Post["/SeparateP7v/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                SeparateP7v input = JsonConvert.DeserializeObject<SeparateP7v>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.p7kPath))
                    return NullParameterError(MessageResource.Schema.p7kPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.encPath))
                    return NullParameterError(MessageResource.Schema.encPath.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.p7vPath))
                    return NullParameterError(MessageResource.Schema.p7vPath.ToString(), input.funcName);

                if (TelroVo.SeparateP7v(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Requires pkcs11 and returns the atr and protectCode strings that TelroVo.Protect
            // produced.
            Post["/Protect/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string atr = "";
                string protectCode = "";
                JObject response = new JObject();
                Protect input = JsonConvert.DeserializeObject<Protect>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                if (TelroVo.Protect(input, out atr, out protectCode, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.atr.ToString(), atr);
                    response.Add(MessageResource.Schema.protectCode.ToString(), protectCode);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Takes no body. Like Protect it returns atr and protectCode, but with the fixed
            // funcName ProtectByCardID.
            Post["/ProtectByCardID/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                string atr = "";
                string protectCode = "";
                JObject response = new JObject();
                if (TelroVo.ProtectByCardID(out atr, out protectCode, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), "ProtectByCardID");
                    response.Add(MessageResource.Schema.atr.ToString(), atr);
                    response.Add(MessageResource.Schema.protectCode.ToString(), protectCode);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, "ProtectByCardID");
            };

            // No field is validated. The call's success flag decides between the two replies, and
            // the separate boolean result TelroVo reports is added under rv.
            Post["/WaitForRemove/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                bool result = false;
                JObject response = new JObject();
                WaitForRemove input = JsonConvert.DeserializeObject<WaitForRemove>(Request.Body.AsString());
                if (TelroVo.WaitForRemove(input, out result, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.rv.ToString(), result);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same shape as WaitForRemove: no validation, with the boolean outcome under rv.
            Post["/WaitForInsert/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                bool result = false;
                JObject response = new JObject();
                WaitForInsert input = JsonConvert.DeserializeObject<WaitForInsert>(Request.Body.AsString());
                if (TelroVo.WaitForInsert(input, out result, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.rv.ToString(), result);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Same shape as WaitForRemove, passing a WaitForInsertByCardID DTO.
            Post["/WaitForInsertByCardID/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                bool result = false;
                JObject response = new JObject();
                WaitForInsertByCardID input = JsonConvert.DeserializeObject<WaitForInsertByCardID>(Request.Body.AsString());
                if (TelroVo.WaitForInsertByCardID(input, out result, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.rv.ToString(), result);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Takes no body. On success the card information object from TelroVo is the whole
            // reply, with no code or funcName added here.
            Post["/HCAGetCardInfo/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject cardInfo = new JObject();
                if (TelroVo.HCAGetCardInfo(out cardInfo, out errorMessage, out code))
                    return JsonConvert.SerializeObject(cardInfo);
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, "HCAGetCardInfo");
            };

            // Same shape as HCAGetCardInfo, returning the object from TelroVo.HealthIDCardInfo
            // directly.
            Post["/HealthIDCardInfo/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject cardInfo = new JObject();
                if (TelroVo.HealthIDCardInfo(out cardInfo, out errorMessage, out code))
                    return JsonConvert.SerializeObject(cardInfo);
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, "HealthIDCardInfo");
            };

            // Imports a PFX into a token. pkcs11, pfx and pfxPwd are required, and a null pincode
            // becomes empty.
            Post["/ImportPFXToToken/"] = _ =>
            {
                string errorMessage = "";
                string code = "";
                JObject response = new JObject();
                ImportPFXToToken input = JsonConvert.DeserializeObject<ImportPFXToToken>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.pkcs11))
                    return NullParameterError(MessageResource.Schema.pkcs11.ToString(), input.funcName);

                if (input.pincode == null) input.pincode = "";
                // A missing pfx here is reported under MessageResource.PFX.pfx.
                if (string.IsNullOrEmpty(input.pfx))
                    return NullParameterError(MessageResource.PFX.pfx.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.pfxPwd))
                    return NullParameterError(MessageResource.PFX.pfxPwd.ToString(), input.funcName);

                if (TelroVo.ImportPFXToToken(input, out errorMessage, out code))
                {
                    response.Add(MessageResource.Schema.code.ToString(), code);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    return JsonConvert.SerializeObject(response);
                }
                return BrameroUtility.GenerateErrorMessage(errorMessage, code, input.funcName);
            };

            // Decrypts envData in process with CSharpEncryptHelper instead of TelroVo. Errors from
            // conversion or decryption are caught and turned into an error reply.
            Post["/SymmetricDecoding/"] = _ =>
            {
                JObject response = new JObject();
                SymmetricDecoding input = JsonConvert.DeserializeObject<SymmetricDecoding>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.envData))
                    return NullParameterError(MessageResource.Schema.envData.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.password))
                    return NullParameterError(MessageResource.Schema.password.ToString(), input.funcName);

                // envDataFormat accepts 0, 1 and 3, a wider set than IsKnownFormat. Null or any
                // other value, say 2, becomes 0.
                if (!(input.envDataFormat == 0 || input.envDataFormat == 1 || input.envDataFormat == 3))
                    input.envDataFormat = 0;
                // symmetricAlgorithm is required and has no default; it is checked after the
                // format is normalized.
                if (string.IsNullOrEmpty(input.symmetricAlgorithm))
                    return NullParameterError(MessageResource.Schema.symmetricAlgorithm.ToString(), input.funcName);

                // salt, iteration, initialVectors and keySize fall back to fixed values.
                // SymmetricEncoding uses the same fallbacks, so two calls that both omit these
                // fields give the helper identical parameters.
                if (string.IsNullOrEmpty(input.salt)) input.salt = "ARESRD12";
                if (!input.iteration.HasValue) input.iteration = 2000;
                if (string.IsNullOrEmpty(input.initialVectors)) input.initialVectors = "2A0R8E7S3R3D6102";
                if (!input.keySize.HasValue) input.keySize = 256;

                // A new helper is created per request, and TelroVo plays no part in this route.
                CSharpEncryptHelper helper = new CSharpEncryptHelper();
                try
                {
                    // envData is converted to bytes according to envDataFormat and codePage and
                    // stored on the DTO, where DecryptByCSharp reads it. GetValueOrDefault returns
                    // the format fixed above, so the conversion never sees null.
                    input.byteData = BrameroUtility.ObjectSwitchToByteArrayByDataFormat(input.envDataFormat.GetValueOrDefault(), input.envData, input.codePage);
                    string decodedData = helper.DecryptByCSharp(input);
                    // No operation code is produced on this path, so a successful reply always
                    // carries Resource.Atx_DEFAULT.
                    response.Add(MessageResource.Schema.code.ToString(), Resource.Atx_DEFAULT);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envDecodedData.ToString(), decodedData);
                    return JsonConvert.SerializeObject(response);
                }
                catch (Exception ex)
                {
                    // Any exception is turned into an error reply with its message and
                    // Resource.NancyCodeDefault instead of propagating to Nancy.
                    return BrameroUtility.GenerateErrorMessage(ex.Message, Resource.NancyCodeDefault, input.funcName);
                }
            };

            // Mirror of SymmetricDecoding. It encrypts data to bytes first and then formats those
            // bytes as a string using envDataFormat and codePage, with the same validation and
            // defaults.
            Post["/SymmetricEncoding/"] = _ =>
            {
                JObject response = new JObject();
                SymmetricEncoding input = JsonConvert.DeserializeObject<SymmetricEncoding>(Request.Body.AsString());
                if (string.IsNullOrEmpty(input.data))
                    return NullParameterError(MessageResource.Schema.data.ToString(), input.funcName);
                if (string.IsNullOrEmpty(input.password))
                    return NullParameterError(MessageResource.Schema.password.ToString(), input.funcName);

                if (!(input.envDataFormat == 0 || input.envDataFormat == 1 || input.envDataFormat == 3))
                    input.envDataFormat = 0;
                if (string.IsNullOrEmpty(input.symmetricAlgorithm))
                    return NullParameterError(MessageResource.Schema.symmetricAlgorithm.ToString(), input.funcName);

                if (string.IsNullOrEmpty(input.salt)) input.salt = "ARESRD12";
                if (!input.iteration.HasValue) input.iteration = 2000;
                if (string.IsNullOrEmpty(input.initialVectors)) input.initialVectors = "2A0R8E7S3R3D6102";
                if (!input.keySize.HasValue) input.keySize = 256;

                CSharpEncryptHelper helper = new CSharpEncryptHelper();
                try
                {
                    // The helper takes the whole DTO, so the defaults filled above are what it
                    // encrypts with.
                    byte[] encrypted = helper.EncryptByCSharp(input);
                    // The conversion runs after encryption and inside the try, so a conversion
                    // failure is reported the same way as an encryption failure.
                    string encodedData = BrameroUtility.ByteArraySwitchToObjectByDataFormat(input.envDataFormat.GetValueOrDefault(), encrypted, input.codePage);
                    response.Add(MessageResource.Schema.code.ToString(), Resource.Atx_DEFAULT);
                    response.Add(MessageResource.Schema.funcName.ToString(), input.funcName);
                    response.Add(MessageResource.Schema.envEncodedData.ToString(), encodedData);
                    return JsonConvert.SerializeObject(response);
                }
                catch (Exception ex)
                {
                    return BrameroUtility.GenerateErrorMessage(ex.Message, Resource.NancyCodeDefault, input.funcName);
                }
            };

            // The root routes return fixed text for POST and GET and call no TelroVo code, though
            // the Before hook still applies to them.
            Post["/"] = _ => "test...(POST)";

            Get["/"] = _ => "test...(GET)";
        }

        /// <summary>
        /// Builds the reply for a missing required field. The message comes from
        /// MessageResource.GetNullStringErrorMessage for the field name, and the code is always
        /// Resource.Atx_ERROR_INPUT_PARAMETER_NULL regardless of route.
        /// </summary>
        private static object NullParameterError(string parameterName, string funcName)
        {
            return BrameroUtility.GenerateErrorMessage(MessageResource.GetNullStringErrorMessage(parameterName), Resource.Atx_ERROR_INPUT_PARAMETER_NULL, funcName);
        }

        /// <summary>
        /// True only for 0 or 1. With a null argument both lifted comparisons are false, so an
        /// omitted format counts as unknown and the caller substitutes its own default.
        /// </summary>
        private static bool IsKnownFormat(int? format)
        {
            return format == 0 || format == 1;
        }

        /// <summary>
        /// Maps exact hash names to the numeric signAlg that the signing routes pass on: "SHA1"
        /// gives 203 and "SHA256" gives 208. The match is case-sensitive, and null or any other
        /// name gives null, which those routes turn into Resource.NotSupportAlgorithm.
        /// </summary>
        private static int? GetSignAlgorithm(string hashAlg)
        {
            switch (hashAlg)
            {
                case "SHA1":
                    return 203;
                case "SHA256":
                    return 208;
                default:
                    return null;
            }
        }
    }

}
