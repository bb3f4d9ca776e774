// Stand-in for the COM component TelroVoAtx (not on this machine): AtxClient's state, errors,
// files and code-page texts. Each member returns false on a refusal and leaves GetErrorCode and
// GetErrorMessage set; success leaves the code "0".
using System;
using System.IO;
using System.Reflection;

namespace TelroVoAtx
{
    public partial class AtxClient
    {
        private string errorCode = AtxException.Success;
        private string errorMessage = "";
        private int codePageValue = Binary.DefaultCodePage;
        private byte[] contentBytes = new byte[0];

        // COM names are not case-sensitive: both spellings are one property.
        public int codepage { get => codePageValue; set => codePageValue = value; }
        public int codePage { get => codePageValue; set => codePageValue = value; }

        public string signature { get; private set; } = "";
        public string p7SignedData { get; private set; } = "";
        public string envEncodedData { get; private set; } = "";
        public object envDecodedBinData { get; private set; } = new object[0];
        public string envDecodedData { get; private set; } = "";
        public string fileContent { get; private set; } = "";

        /// <summary>The certificate or the list of certificates the last call gave.</summary>
        public object certificates { get; private set; } = new object[0];

        public int certificatesLength => ((object[])certificates).Length;

        /// <summary>The content of the last decoded PKCS#7, in Base64.</summary>
        public string content => Convert.ToBase64String(contentBytes);

        /// <summary>The content of the last decoded PKCS#7 as text in the code page.</summary>
        public string contentToWideChar => Binary.GetEncoding(codePageValue).GetString(contentBytes);

        public string GetErrorCode() => errorCode;

        public string GetErrorMessage() => errorMessage;

        public string GetVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public object GetCertificateAt(int index) => ((object[])certificates)[index];

        public string HexStringToB64(string data) => Binary.Encode(Binary.FromHex(data), 1, 0);

        /// <summary>Reads a file in a format: "0" hex, "1" Base64, "3" text in the code page.</summary>
        public bool ReadFile(string path, string format) => Run(() =>
            fileContent = Binary.Encode(ReadAll(path), int.Parse(format), codePageValue));

        /// <summary>Writes binary data, or a text in the code page.</summary>
        public bool WriteFile(string path, object data) => Run(() => Write(path, Binary.ToBytes(data, codePageValue)));

        /// <summary>Runs one call: clears the last error, and turns a failure into false with its code and message.</summary>
        private bool Run(Action call)
        {
            errorCode = AtxException.Success;
            errorMessage = "";
            try
            {
                call();
                return true;
            }
            catch (AtxException ex)
            {
                errorCode = ex.Code;
                errorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                errorCode = AtxException.GeneralError;
                errorMessage = ex.Message;
            }
            return false;
        }

        private static void Write(string path, byte[] bytes)
        {
            try
            {
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new AtxException(AtxException.FileError, "Cannot write " + path + ": " + ex.Message);
            }
        }

        private static byte[] ReadAll(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new AtxException(AtxException.FileError, "Cannot read " + path + ": " + ex.Message);
            }
        }
    }
}
