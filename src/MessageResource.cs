/*
 * Keeps the request and answer field names as enum members, grouped by what they describe: general
 * schema, certificate, PFX, HCA card and health card. Because an enum member's ToString gives its
 * own name, each member spells its key exactly. GetNullStringErrorMessage builds the text reported
 * for a null or empty parameter.
 */
namespace EvmeZa
{
    /// <summary>
    /// The field names of the requests and answers.
    /// </summary>
    internal static class MessageResource
    {
        /// <summary>
        /// The member names are the key strings themselves, so renaming a member changes the key it
        /// stands for.
        /// </summary>
        internal enum Schema
        {
            atr, cardId, cardType, certPath, certlist, code, content, data, encPath, envData, envDecodedData, envEncodedData,
            errorMessage, fileContent, filePath, funcName, handleInfo, handleNo, hashValue, inputPath, oldP7, p7, p7SignedData,
            p7kPath, p7vPath, password, pkcs11, protectCode, rv, signature, slotNo, slots, slotsInfo, symmetricAlgorithm, ticket, version
        }

        internal enum Certificate
        {
            Attributes, cert, certificate, citizenEmail, citizenID, commonName, fingerPrint, fromDate, gcaType, issuer,
            organizationID, rank, serialNumber, subject, subjects, toDate
        }

        internal enum PFX
        {
            pfx, pfxPath, pfxPwd
        }

        internal enum HCA
        {
            beginDate, cardSN, cardType, cardVersion, endDate, hospitalAddress, hospitalCardSequenceNumber, hospitalID, hospitalName,
            hospitalOwner, hospitalTel, hospitalType1, hospitalType2, issueDate, keySize, personBirthday, personCHTName, personENGName,
            personID, personSEX, personType
        }

        internal enum Health
        {
            birthday, issueDate, name, personalID, serialNumber, sex
        }

        /// <summary>
        /// For "pincode" this returns "The parameter pincode must not be null or empty."; a null
        /// name just leaves a gap where the name would be.
        /// </summary>
        internal static string GetNullStringErrorMessage(string parameterName)
        {
            return "The parameter " + parameterName + " must not be null or empty.";
        }
    }
}
