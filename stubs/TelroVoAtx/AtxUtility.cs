// Stand-in for the COM component TelroVoAtx (not on this machine): AtxUtility, the conversions,
// digests and code-page texts that the program calls.
using System;
using System.Linq;
using System.Threading;
using Org.BouncyCastle.Security;

namespace TelroVoAtx
{
    public partial class AtxUtility
    {
        private int codePageValue = Binary.DefaultCodePage;

        // COM names are not case-sensitive: both spellings are one property. It takes a VARIANT, so an
        // empty one (null) leaves the default code page.
        public int? codePage { get => codePageValue; set => codePageValue = value ?? Binary.DefaultCodePage; }
        public int? codepage { get => codePageValue; set => codePageValue = value ?? Binary.DefaultCodePage; }

        public string BSTR_BinToB64(object data) => Binary.Encode(Binary.ToBytes(data, codePageValue), 1, 0);

        public object BSTR_B64ToBin(string data) => Binary.ToObjects(Binary.Decode(data, 1, 0));

        public object BSTR_HexStringToBin(string data) => Binary.ToObjects(Binary.Decode(data, 0, 0));

        public string BSTR_BinToHexString(object data) => Binary.Encode(Binary.ToBytes(data, codePageValue), 0, 0);

        public string HexStringToB64(string data) => Binary.Encode(Binary.FromHex(data), 1, 0);

        public object BSTR_WideCharToMultiByte(string data) => Binary.ToObjects(Binary.Decode(data, 3, codePageValue));

        public string BSTR_MultiByteToWideChar(object data) => Binary.Encode(Binary.ToBytes(data, codePageValue), 3, codePageValue);

        /// <summary>The digest of binary data or of a text in the code page: 0 SHA-1, 1 SHA-256, 2 SHA-384, 3 SHA-512.</summary>
        public object DigestData(object data, int algorithm)
        {
            string[] names = { "SHA-1", "SHA-256", "SHA-384", "SHA-512" };
            if (algorithm < 0 || algorithm >= names.Length)
                throw new AtxException(AtxException.NotSupported, "Digest algorithm " + algorithm + " is not supported.");
            return Binary.ToObjects(DigestUtilities.CalculateDigest(names[algorithm], Binary.ToBytes(data, codePageValue)));
        }

        /// <summary>Waits up to timeout ms for a card with the ATR (any card for an empty one): 0, else 10.</summary>
        public int WaitForInsert(string atr, int timeout, string reader) => Wait(atr, timeout, true);

        /// <summary>Waits up to timeout ms until no card with the ATR is left: 0, else 10.</summary>
        public int WaitForRemove(string atr, int timeout, string reader) => Wait(atr, timeout, false);

        private static int Wait(string atr, int timeout, bool inserted)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (Devices.AllCards().Any(c => string.IsNullOrEmpty(atr) || c["atr"] == atr) != inserted)
            {
                if (DateTime.Now >= end) return 10;
                Thread.Sleep(100);
            }
            return 0;
        }
    }
}
