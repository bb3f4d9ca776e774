// Stand-in for the COM component TelroVoAtx (not on this machine): the conversions its members share.
// Binary values cross the component as a COM SAFEARRAY of VARIANT does, as object[] of boxed bytes.
using System;
using System.Linq;
using System.Text;

namespace TelroVoAtx
{
    /// <summary>A refusal with the component's error code.</summary>
    internal class AtxException : Exception
    {
        internal const string Success = "0";
        internal const string InputError = "1001";
        internal const string PfxError = "1002";
        internal const string VerifyError = "1003";
        internal const string DecryptError = "1004";
        internal const string FileError = "1005";
        internal const string NotSupported = "1006";
        internal const string GeneralError = "1099";

        internal string Code { get; }

        internal AtxException(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    internal static class Binary
    {
        internal const int DefaultCodePage = 65001;

        internal static object[] ToObjects(byte[] bytes)
        {
            return bytes.Select(b => (object)b).ToArray();
        }

        /// <summary>Bytes of a binary value, or of a text in the code page.</summary>
        internal static byte[] ToBytes(object data, int codePage)
        {
            if (data is string text) return GetEncoding(codePage).GetBytes(text);
            if (data is byte[] bytes) return bytes;
            if (data is object[] objects) return objects.Select(Convert.ToByte).ToArray();
            throw new AtxException(AtxException.InputError, "The data is neither binary nor text.");
        }

        internal static Encoding GetEncoding(int codePage)
        {
            return Encoding.GetEncoding(codePage == 0 ? DefaultCodePage : codePage);
        }

        internal static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        internal static byte[] FromHex(string hex)
        {
            if (hex.Length % 2 != 0) throw new AtxException(AtxException.InputError, "A hex string has an odd length.");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }

        /// <summary>Bytes of a value in a format: 0 hex, 1 Base64, 3 text in the code page.</summary>
        internal static byte[] Decode(string value, int format, int codePage)
        {
            switch (format)
            {
                case 0: return FromHex(value);
                case 1: return Convert.FromBase64String(value);
                case 3: return GetEncoding(codePage).GetBytes(value);
                default: throw new AtxException(AtxException.InputError, "Unknown data format " + format + ".");
            }
        }

        /// <summary>A value in a format: 0 hex, 1 Base64, 3 text in the code page.</summary>
        internal static string Encode(byte[] bytes, int format, int codePage)
        {
            switch (format)
            {
                case 0: return ToHex(bytes);
                case 1: return Convert.ToBase64String(bytes);
                case 3: return GetEncoding(codePage).GetString(bytes);
                default: throw new AtxException(AtxException.InputError, "Unknown data format " + format + ".");
            }
        }
    }
}
