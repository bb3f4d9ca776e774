using System;
using System.Text;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace EvmeZa
{
    /// <summary>
    /// Static helpers that convert between byte arrays and text forms (hex, Base64, code-page text)
    /// and build error JSON.
    /// </summary>
    public class BrameroUtility
    {
        /// <summary>
        /// byte轉base64字串
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static string EncodeBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }
        /// <summary>
        /// base64轉byte
        /// </summary>
        /// <param name="base64String"></param>
        /// <returns></returns>
        internal static byte[] DecodeBase64(String base64String)
        {
            return Convert.FromBase64String(base64String);
        }
        /// <summary>
        /// byte to 16進位字串   ex: 12 -> "0c"   
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static string EncodeHex(byte[] data)
        {
            // BitConverter gives "0C-FF". Dropping the dashes and lowering gives "0cff", so this
            // output is lowercase while SHA1 below is uppercase.
            return BitConverter.ToString(data).Replace("-", "").ToLower();
        }
        /// <summary>
        /// 16進位字串 to byte   ex: "0C" -> 12     
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        internal static byte[] DecodeHex(String hexString)
        {
            // Input must be an even count of hex digits with no separators or "0x" prefix. An odd
            // length makes the last Substring throw, and a non-hex pair throws FormatException.
            // Either case is read, so "0C" and "0c" both give 12.
            int NumberChars = hexString.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            return bytes;
        }
        /// <summary>
        /// object array　to  byte array
        /// </summary>
        /// <param name="binarydata"></param>
        /// <returns></returns>
        internal static byte[] ObjectToByte(object[] binarydata)
        {
            byte[] bytedata = new byte[binarydata.Length];
            for (int i = 0; i < binarydata.Length; ++i)
            {
                // Each element must be a boxed byte. Unboxing a boxed int or any other type throws
                // InvalidCastException, even when the value fits.
                bytedata[i] = (byte)binarydata[i];
            }
            return bytedata;
        }
        /// <summary>
        /// byte array  to  object array 
        /// </summary>
        /// <param name="bytedata"></param>
        /// <returns></returns>
        internal static object[] ByteToObject(byte[] bytedata)
        {
            object[] objdata = new object[bytedata.Length];
            for (int i = 0; i < bytedata.Length; ++i)
            {
                // Each byte is boxed, giving the object array form that the COM utility's
                // conversion call takes.
                objdata[i] = bytedata[i];
            }
            return objdata;
        }

        /// <summary>
        /// 計算字串的SHA-1。回傳值使用十六進位文字。
        /// </summary>
        /// <param name="data">字串</param>
        internal static String SHA1(String data)
        {
            HashAlgorithm algorithm = new SHA1CryptoServiceProvider();
            try
            {
                byte[] bufferData = Encoding.UTF8.GetBytes(data);
                // Data must not be null. The UTF-8 bytes are hashed, so the result is always 40
                // uppercase hex characters.
                byte[] hash = algorithm.ComputeHash(bufferData);
                return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
            }
            finally
            {
                algorithm = null;
            }
        }

        /// <summary>
        /// The COM class of a ProgID. Where this runtime has no COM activation, the class of the same full name
        /// in the assembly that the ProgID's first part names, beside the program; null where there is none.
        /// </summary>
        /// <param name="progID"></param>
        /// <returns></returns>
        internal static Type GetTypeFromProgID(String progID)
        {
            try
            {
                return Type.GetTypeFromProgID(progID);
            }
            catch (NotImplementedException)
            {
                // Example: "TelroVoAtx.AtxUtility" is looked up as "TelroVoAtx.AtxUtility,
                // TelroVoAtx". A name without a dot uses the whole name as the assembly.
                return Type.GetType(progID + ", " + progID.Split('.')[0]);
            }
        }

        /// <summary>
        /// MultiByte轉換成WideChar 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="codepage"></param>
        /// <returns></returns>
        internal static String MultiByteToWideChar(object data, int? codepage)
        {
            Type type = null;
            dynamic AtxUtility = null;
            try
            {
                // If no type is found, type is null and CreateInstance throws
                // ArgumentNullException.
                type = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                AtxUtility = Activator.CreateInstance(type);
                // Each call gets a fresh instance, so a code page set here never carries over to
                // another call. With no value, the component's own default applies.
                if (codepage.HasValue)
                    AtxUtility.codepage = codepage;
                // This call is late-bound, so member names are resolved only at run time and a
                // renamed member fails here rather than at compile time.
                return AtxUtility.BSTR_MultiByteToWideChar(data);
            }
            finally
            {
                AtxUtility = null;
            }
        }

        /// <summary>
        /// WideChar轉換為MultiByteArray
        /// </summary>
        /// <param name="dataString"></param>
        /// <param name="codepage"></param>
        /// <returns></returns>
        internal static byte[] WideCharToByteArray(String dataString, int? codepage)
        {
            Type type = null;
            dynamic AtxUtility = null;
            try
            {
                type = BrameroUtility.GetTypeFromProgID("TelroVoAtx.AtxUtility");
                AtxUtility = Activator.CreateInstance(type);
                if (codepage.HasValue)
                    AtxUtility.codepage = codepage;
                // The component must return an object array of boxed bytes, or the cast or
                // ObjectToByte throws.
                object[] data = (object[])AtxUtility.BSTR_WideCharToMultiByte(dataString);
                return ObjectToByte(data);
            }
            finally
            {
                AtxUtility = null;
            }
        }

        /// <summary>
        /// Switch asymmDataType & change to ByteArray & 轉換成原先要求字串格式( Base64、Hex、原文)
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="byteData"></param>
        /// <param name="codepage"></param>
        /// <returns></returns>
        internal static String ByteArraySwitchToObjectByDataFormat(int dataType, byte[] byteData, int? codepage)
        {
            String dataResult = "";
            // Formats are 0 for hex, 1 for Base64 and 3 for code-page text. Any other value,
            // including 2, returns an empty string.
            switch (dataType)
            {
                case 0://Hex
                    dataResult = EncodeHex(byteData);
                    break;
                case 1://Base64
                    dataResult = EncodeBase64(byteData);
                    break;
                case 3://MultiByte
                    Object[] target = ByteToObject(byteData);
                    dataResult = MultiByteToWideChar(target, codepage);
                    break;
            }
            return dataResult;
        }

        /// <summary>
        /// Switch asymmDataType & change to ByteArray  根據使用者輸入格式轉換成 Byte
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="objectData"></param>
        /// <param name="codepage"></param>
        /// <returns></returns>
        internal static byte[] ObjectSwitchToByteArrayByDataFormat(int dataType, String objectData, int? codepage)
        {
            byte[] byteData = null;
            // Uses the same format codes as ByteArraySwitchToObjectByDataFormat. Any other value
            // returns null.
            switch (dataType)
            {
                case 0://Hex
                    byteData = DecodeHex(objectData);
                    break;
                case 1://Base64
                    byteData = DecodeBase64(objectData);
                    break;
                case 3://MultiByte  
                    byteData = WideCharToByteArray(objectData, codepage);
                    break;
            }
            return byteData;
        }

        /// <summary>
        /// Keys are the names of the MessageResource.Schema members, added in the order code,
        /// funcName, message.
        /// </summary>
        internal static String GenerateErrorMessage(String message, String code, String funcName)
        {
            JObject joResponse = new JObject();
            joResponse.Add(MessageResource.Schema.code.ToString(), code);
            joResponse.Add(MessageResource.Schema.funcName.ToString(), funcName);
            joResponse.Add(MessageResource.Schema.errorMessage.ToString(), message);
            return JsonConvert.SerializeObject(joResponse);
        }

        /// <summary>
        /// 判斷IP為本機
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        internal static bool isLocalAddress(String ip)
        {
            if (ip.Equals("::1") || ip.Equals("127.0.0.1"))
                return true;
            return false;
        }
    }
}
