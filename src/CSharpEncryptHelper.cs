/*
 * Encrypts UTF-8 text to bytes and decrypts bytes back to UTF-8 text with DES, 3DES, RC2 or AES,
 * all in CBC mode. The key comes from PBKDF2 over the password and an ASCII salt. Both methods
 * pick the cipher from the same name constants and build a one-shot transform. They run it through
 * a CryptoStream over a MemoryStream, then clear all four algorithm objects in a finally block.
 * Calls on one instance share the algorithm fields and the transform fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace EvmeZa
{
    internal class CSharpEncryptHelper
    {
        /// <summary>
        /// Compared with symmetricAlgorithm in both methods; any other value, null included, falls
        /// to the default branch and selects AES.
        /// </summary>
        internal const String _SYMMETRIC_ALGORITHM_AES = "AES";
        internal const String _SYMMETRIC_ALGORITHM_3DES = "3DES";
        internal const String _SYMMETRIC_ALGORITHM_DES = "DES";
        internal const String _SYMMETRIC_ALGORITHM_RC2 = "RC2";

        /// <summary>
        /// Holds the transform built for the current call; the using block around the stream work
        /// disposes it.
        /// </summary>
        ICryptoTransform encryptor =null;
        ICryptoTransform decryptor=null;
        RijndaelManaged SymmetricKey_AES = new RijndaelManaged();
        TripleDESCryptoServiceProvider SymmetricKey_3DES = new TripleDESCryptoServiceProvider();
        DESCryptoServiceProvider SymmetricKey_DES = new DESCryptoServiceProvider();
        RC2CryptoServiceProvider SymmetricKey_RC2 = new RC2CryptoServiceProvider();
        
        #region CSharp對稱式(私密金鑰)加密
        /// <summary>
        /// CSharp 對稱式(私密金鑰)加密
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        internal byte[] EncryptByCSharp(BrameroDTO.SymmetricEncoding inputData)
        {
            byte[] encryptedByte = null;
            try
            {
                // Check arguments. 

                if (string.IsNullOrEmpty(inputData.data)) throw new Exception("讀取資料為空");
                if (string.IsNullOrEmpty(inputData.password)) throw new Exception("請輸入加密密碼");

                byte[] originalData = Encoding.UTF8.GetBytes(inputData.data);
                // Salt and IV are taken as ASCII, one byte per character. The IV must match the
                // cipher's block size or CreateEncryptor throws: 16 characters for AES, 8 for DES,
                // 3DES and RC2.
                byte[] salt = Encoding.ASCII.GetBytes(inputData.salt);
                byte[] initialVector = Encoding.ASCII.GetBytes(inputData.initialVectors);

                // Missing iteration becomes 0, which Rfc2898DeriveBytes rejects. keySize is in
                // bits and is divided by 8 for bytes: 256 gives a 32-byte AES key, 192 a 24-byte
                // 3DES key, 64 an 8-byte DES key.
                Rfc2898DeriveBytes keyValue = new Rfc2898DeriveBytes(inputData.password, salt, inputData.iteration.GetValueOrDefault());
                byte[] key = keyValue.GetBytes(inputData.keySize.GetValueOrDefault() / 8);

                //選擇對稱演算法
                switch (inputData.symmetricAlgorithm)
                {
                    case _SYMMETRIC_ALGORITHM_3DES:
                        SymmetricKey_3DES.Mode = CipherMode.CBC;
                        encryptor = SymmetricKey_3DES.CreateEncryptor(key, initialVector);
                        break;
                    case _SYMMETRIC_ALGORITHM_DES:
                        SymmetricKey_DES.Mode = CipherMode.CBC;
                        encryptor = SymmetricKey_DES.CreateEncryptor(key, initialVector);
                        break;
                    case _SYMMETRIC_ALGORITHM_RC2:
                        SymmetricKey_RC2.Mode = CipherMode.CBC;
                        encryptor = SymmetricKey_RC2.CreateEncryptor(key, initialVector);
                        break;
                    default: //default using AES
                        SymmetricKey_AES.Mode = CipherMode.CBC;
                        encryptor = SymmetricKey_AES.CreateEncryptor(key, initialVector);
                        break;
                }

                // Disposing the transform here also covers the path where the write throws.
                using (encryptor)
                {
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            csEncrypt.Write(originalData, 0, originalData.Length);
                            // FlushFinalBlock writes the last padded block, so ToArray must come
                            // after it. Without the flush, the tail is missing. With the default
                            // PKCS7 padding, 5 plain bytes under AES become 16, and exactly 16
                            // become 32.
                            csEncrypt.FlushFinalBlock();
                            encryptedByte = msEncrypt.ToArray();
                            msEncrypt.Close();
                            csEncrypt.Close();
                        }
                    }
                }  
            }
            finally
            {
                // Runs whether encryption succeeds or throws, so no algorithm object is left
                // holding a key after the call.
                SymmetricKey_AES.Clear();
                SymmetricKey_3DES.Clear();
                SymmetricKey_DES.Clear();
                SymmetricKey_RC2.Clear();
            }
            return encryptedByte;
        }

        #endregion

        #region CSharp對稱式(私密金鑰)解密
        /// <summary>
        /// CSharp 對稱式(私密金鑰)解密
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        internal string DecryptByCSharp(BrameroDTO.SymmetricDecoding inputData)
        {
            string decryptText = "";
            try
            {
                // Only null is rejected here; an empty array goes on to the decryptor.
                if (inputData.byteData == null) throw new Exception("讀取資料為空");
                if (string.IsNullOrEmpty(inputData.password)) throw new Exception("請輸入加密密碼");

                // The salt, IV, iteration, key size and algorithm must equal those used to
                // encrypt. Otherwise the key or IV differs, and the padding check usually fails
                // with a CryptographicException.
                byte[] initialVector = Encoding.ASCII.GetBytes(inputData.initialVectors);
                byte[] salt = Encoding.ASCII.GetBytes(inputData.salt);

                Rfc2898DeriveBytes keyValue = new Rfc2898DeriveBytes(inputData.password, salt, inputData.iteration.GetValueOrDefault());
                byte[] key = keyValue.GetBytes(inputData.keySize.GetValueOrDefault() / 8);

                switch (inputData.symmetricAlgorithm)
                {
                    case _SYMMETRIC_ALGORITHM_3DES:
                        SymmetricKey_3DES.Mode = CipherMode.CBC;
                        decryptor = SymmetricKey_3DES.CreateDecryptor(key, initialVector);
                        break;
                    case _SYMMETRIC_ALGORITHM_DES:
                        SymmetricKey_DES.Mode = CipherMode.CBC;
                        decryptor = SymmetricKey_DES.CreateDecryptor(key, initialVector);
                        break;
                    case _SYMMETRIC_ALGORITHM_RC2:
                        SymmetricKey_RC2.Mode = CipherMode.CBC;
                        decryptor = SymmetricKey_RC2.CreateDecryptor(key, initialVector);
                        break;
                    default: //default using AES
                        SymmetricKey_AES.Mode = CipherMode.CBC;
                        decryptor = SymmetricKey_AES.CreateDecryptor(key, initialVector);
                        break;
                }

                // Padding only adds bytes, so the plaintext never exceeds the ciphertext length
                // and this buffer is large enough.
                byte[] fromEncrypt = new byte[inputData.byteData.Length];
                int decyptedByteCount = 0;

                using (decryptor)
                {
                    using (MemoryStream msDecrypt = new MemoryStream(inputData.byteData))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            // One Read fills the buffer and returns how many plaintext bytes it
                            // produced, with the padding already removed.
                            decyptedByteCount = csDecrypt.Read(fromEncrypt, 0, fromEncrypt.Length);
                            msDecrypt.Close();
                            csDecrypt.Close();
                        }
                    }
                }
                // Decoding stops at the returned count, so the unused zero bytes at the end of the
                // buffer never reach the string.
                decryptText = Encoding.UTF8.GetString(fromEncrypt, 0, decyptedByteCount);
            }
            finally
            {
                SymmetricKey_AES.Clear();
                SymmetricKey_3DES.Clear();
                SymmetricKey_DES.Clear();
                SymmetricKey_RC2.Clear();
            }
            return decryptText;
        }
        #endregion

    }
}
