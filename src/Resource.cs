/*
 * Collects the service's fixed settings: the local base address, the service name and description,
 * the answer codes and the error texts. All are compile-time constants, so the values are baked
 * into each place that uses them. The codes are strings, not numbers.
 */
namespace EvmeZa
{
    /// <summary>
    /// The service's settings and the texts and codes of its answers.
    /// </summary>
    internal static class Resource
    {
        /// <summary>
        /// Must end with '/': HttpListener accepts only prefixes ending in a slash, and NancyHost
        /// adds this value as its listener prefix.
        /// </summary>
        internal const string Url = "http://localhost:16016/";
        internal const string ServiceName = "BrameroService";
        internal const string ServiceDescription = "Bramero local signing service: signatures, PKCS#7, envelopes, certificates, tokens and card readers over local HTTP.";

        /// <summary>
        /// The codes are kept as numeric text: "0", then negative values for the Nancy default, a
        /// null input parameter and an unsupported card.
        /// </summary>
        internal const string Atx_DEFAULT = "0";
        internal const string NancyCodeDefault = "-1";
        internal const string Atx_ERROR_INPUT_PARAMETER_NULL = "-2";
        internal const string Atx_ERROR_NOT_SUPPORT_CARD = "-3";

        /// <summary>
        /// Ends in ": " so that detail text can follow directly; the HCA and health card read
        /// errors below follow the same pattern.
        /// </summary>
        internal const string NancyError = "Service error: ";
        internal const string GetAtxClientNullError = "Cannot create TelroVoAtx.AtxClient.";
        internal const string GetAtxCertificateNullError = "Cannot create TelroVoAtx.AtxCertificate.";
        internal const string GetAtxUtilityNullError = "Cannot create TelroVoAtx.AtxUtility.";
        internal const string NotSupportHCAMessage = "HCAPKCS11.dll does not support this function.";
        internal const string NotSupportAlgorithm = "The hash algorithm is not supported; use SHA1 or SHA256.";
        internal const string SlotMissedError = "No slot with a card was found.";
        internal const string ProtectCountLimit = "Exactly one card must be inserted.";
        internal const string NotSupportThisHCA = "This HCA card is not supported.";
        internal const string NotSupportMessage = "This card type is not supported.";
        internal const string NotHCACard = "The card is not an HCA card.";
        internal const string GetHCACardInfoError = "Reading the HCA card failed: ";
        internal const string GetHealthIDCardInfoError = "Reading the health insurance card failed: ";
        internal const string WriteTempPFXError = "Writing the temporary PFX file failed.";
        internal const string OutOfDate = "This service has expired.";
        internal const string AccessDeny = "Access denied: only this machine may call the service.";
    }
}
