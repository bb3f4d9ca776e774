/*
 * Defines the request types as one inheritance tree rooted at FuncRequest, so each type holds
 * funcName plus every field declared along its chain. For example, GetCertFromToken carries
 * funcName, pkcs11, slot, certType, certNo, certFormat and pincode. Types with empty bodies, such
 * as GetSlotInfo and every ...Data variant, differ from their parent only by name. Numbers and
 * flags are nullable, so a field never given a value reads as null rather than 0 or false. Fields
 * such as pincode, ticket and pkcs11 are declared separately on unrelated branches, so each branch
 * has its own property of that name.
 */
namespace BrameroDTO
{
    // The JSON request bodies of the POST routes. Requests that take the same fields share a class.

    public class FuncRequest
    {
        /// <summary>
        /// Every type below derives from this class, directly or through a parent, so each one has
        /// funcName.
        /// </summary>
        public string funcName { get; set; }
    }

    public class LoadP11 : FuncRequest
    {
        public string pkcs11 { get; set; }
    }

    /// <summary>
    /// Adds nothing to LoadP11, so it holds just funcName and pkcs11; Protect below has the same
    /// shape.
    /// </summary>
    public class GetSlotInfo : LoadP11 { }

    public class Protect : LoadP11 { }

    public class GetCardID : LoadP11
    {
        /// <summary>
        /// Nullable, so a slot never set stays null and cannot be mistaken for slot 0.
        /// </summary>
        public int? slot { get; set; }
    }

    public class GetHandleInfo : GetCardID
    {
        public int? keyUsage { get; set; }
    }

    public class GetCertFromTokenWithoutPincode : GetCardID
    {
        public int? certType { get; set; }
        public int? certNo { get; set; }
        public int? certFormat { get; set; }
    }

    public class GetCertFromToken : GetCertFromTokenWithoutPincode
    {
        /// <summary>
        /// This pincode is separate from the one on TokenRequest, because the two classes share no
        /// ancestor below GetCardID.
        /// </summary>
        public string pincode { get; set; }
    }

    public class TokenRequest : GetCardID
    {
        /// <summary>
        /// Being a GetCardID, every token request below also carries pkcs11 and slot.
        /// </summary>
        public string pincode { get; set; }
    }

    public class DecodeBinaryByToken : TokenRequest
    {
        public string envData { get; set; }
    }

    /// <summary>
    /// Same fields as DecodeBinaryByToken: funcName, pkcs11, slot, pincode and envData.
    /// </summary>
    public class DecodeTextByToken : DecodeBinaryByToken { }

    public class DecodeFileByToken : TokenRequest
    {
        public string inputPath { get; set; }
        public string outputPath { get; set; }
    }

    public class ImportPFXToToken : TokenRequest
    {
        public string pfx { get; set; }
        public string pfxPwd { get; set; }
        public string label { get; set; }
        public string id { get; set; }
    }

    public class SignRequest : FuncRequest
    {
        public string hashAlg { get; set; }
        public int? signAlg { get; set; }
    }

    /// <summary>
    /// Declares pkcs11 and slot itself because it derives from SignRequest, not from GetCardID. A
    /// token signing request therefore cannot be passed where a GetCardID is expected.
    /// </summary>
    public class TokenSignRequest : SignRequest
    {
        public string pkcs11 { get; set; }
        public int? slot { get; set; }
        public int? handle { get; set; }
        public string pincode { get; set; }
    }

    public class SignData : TokenSignRequest
    {
        /// <summary>
        /// ticket is declared on each of SignData, EncodeP7SignedData, SignDataByPfx and
        /// EncodeP7SignedDataByPfx separately, so renaming it means changing all four.
        /// </summary>
        public string ticket { get; set; }
        public int? sigFormat { get; set; }
    }

    public class EncodeP7SignedData : TokenSignRequest
    {
        public string ticket { get; set; }
        public int? p7Format { get; set; }
        public int? codePage { get; set; }
    }

    public class AddP7SignedData : TokenSignRequest
    {
        public string oldP7 { get; set; }
        public int? oldP7Format { get; set; }
        public int? newP7Format { get; set; }
    }

    /// <summary>
    /// Holds both pfxPath and pfx; the by-path classes and their ...Data counterparts have exactly
    /// the same fields.
    /// </summary>
    public class PfxSignRequest : SignRequest
    {
        public string pfxPath { get; set; }
        public string pfx { get; set; }
        public string pfxPwd { get; set; }
    }

    public class SignDataByPfx : PfxSignRequest
    {
        public string ticket { get; set; }
        public int? sigFormat { get; set; }
    }

    public class SignDataByPfxData : SignDataByPfx { }

    public class EncodeP7SignedDataByPfx : PfxSignRequest
    {
        public string ticket { get; set; }
        public int? p7Format { get; set; }
        public int? codePage { get; set; }
    }

    public class EncodeP7SignedDataByPfxData : EncodeP7SignedDataByPfx { }

    public class AddP7SignedDataByPfx : PfxSignRequest
    {
        public string oldP7 { get; set; }
        public int? oldP7Format { get; set; }
        public int? newP7Format { get; set; }
    }

    public class AddP7SignedDataByPfxData : AddP7SignedDataByPfx { }

    public class GetCertFromPfx : FuncRequest
    {
        public string pfxPath { get; set; }
        public string pfx { get; set; }
        public string pfxPwd { get; set; }
        public int? certFormat { get; set; }
    }

    public class GetCertFromPfxData : GetCertFromPfx { }

    public class DecodeBinaryByPfx : FuncRequest
    {
        public string envData { get; set; }
        public string pfxPath { get; set; }
        public string pfx { get; set; }
        public string pfxPwd { get; set; }
    }

    public class DecodeBinaryByPfxData : DecodeBinaryByPfx { }

    public class DecodeTextByPfx : DecodeBinaryByPfx { }

    /// <summary>
    /// Derives from DecodeBinaryByPfx rather than DecodeTextByPfx. Neither adds a field, so all
    /// three have the same properties.
    /// </summary>
    public class DecodeTextByPfxData : DecodeBinaryByPfx { }

    public class DecodeCertificate : FuncRequest
    {
        public string cert { get; set; }
        public int? certFormat { get; set; }
    }

    public class EncodeBinaryByCert : FuncRequest
    {
        public string data { get; set; }
        public string certList { get; set; }
    }

    public class EncodeTextByCert : EncodeBinaryByCert
    {
        public int? codePage { get; set; }
    }

    public class EncodeFileByCert : FuncRequest
    {
        public string inputPath { get; set; }
        public string outputPath { get; set; }
        public string certPath { get; set; }
        public int? cmsDataType { get; set; }
        public int? secretKeyAlg { get; set; }
    }

    public class EncodeBinaryByPwd : FuncRequest
    {
        public string data { get; set; }
        public string password { get; set; }
        public int? algorithm { get; set; }
    }

    public class EncodeTextByPwd : EncodeBinaryByPwd
    {
        public int? codePage { get; set; }
    }

    public class DecodeBinaryByPwd : FuncRequest
    {
        public string envData { get; set; }
        public string password { get; set; }
    }

    public class DecodeTextByPwd : DecodeBinaryByPwd { }

    public class ReadBinaryFile : FuncRequest
    {
        public string filePath { get; set; }
        public int? fileFormat { get; set; }
    }

    public class ReadTextFile : FuncRequest
    {
        public string filePath { get; set; }
        public int? codePage { get; set; }
    }

    /// <summary>
    /// Reuses filePath and fileFormat from ReadBinaryFile, so a WriteBinaryFile is also a
    /// ReadBinaryFile by type.
    /// </summary>
    public class WriteBinaryFile : ReadBinaryFile
    {
        public string data { get; set; }
    }

    public class WriteTextFile : ReadTextFile
    {
        public string data { get; set; }
    }

    public class EncodeP7 : FuncRequest
    {
        public string content { get; set; }
        public string signature { get; set; }
        public string cert { get; set; }
        public int? p7Format { get; set; }
    }

    public class DecodeP7 : FuncRequest
    {
        public string p7 { get; set; }
        public int? p7Format { get; set; }
        public int? codePage { get; set; }
    }

    public class VerifyP7 : FuncRequest
    {
        public string p7 { get; set; }
        public int? p7Format { get; set; }
        /// <summary>
        /// Nullable flag: an unset value is null, which is distinct from false.
        /// </summary>
        public bool? isVerifyCert { get; set; }
        public string rootCert { get; set; }
    }

    public class DigestData : FuncRequest
    {
        public string data { get; set; }
        public int? algorithm { get; set; }
        public int? hashFormat { get; set; }
    }

    public class MergeP7kEnc : FuncRequest
    {
        public string p7kPath { get; set; }
        public string encPath { get; set; }
        public string p7vPath { get; set; }
    }

    /// <summary>
    /// Takes the same three paths as MergeP7kEnc.
    /// </summary>
    public class SeparateP7v : MergeP7kEnc { }

    public class WaitForRemove : FuncRequest
    {
        public string atr { get; set; }
    }

    public class WaitForInsertByCardID : WaitForRemove
    {
        public string protectCode { get; set; }
    }

    /// <summary>
    /// Through its chain this holds funcName, atr, protectCode and pkcs11.
    /// </summary>
    public class WaitForInsert : WaitForInsertByCardID
    {
        public string pkcs11 { get; set; }
    }

    public class SymmetricEncoding : FuncRequest
    {
        public string data { get; set; }
        public string password { get; set; }
        public int? envDataFormat { get; set; }
        public string symmetricAlgorithm { get; set; }
        public string salt { get; set; }
        public int? iteration { get; set; }
        public string initialVectors { get; set; }
        public int? keySize { get; set; }
        public int? codePage { get; set; }
    }

    /// <summary>
    /// Inherits every SymmetricEncoding field, including data, and adds envData and the raw
    /// byteData array.
    /// </summary>
    public class SymmetricDecoding : SymmetricEncoding
    {
        public string envData { get; set; }
        public byte[] byteData { get; set; }
    }
}
