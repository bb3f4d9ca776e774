/*
 * Builds random strings of letters and digits by mapping each byte from the cryptographic
 * generator onto a 62-character table.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvmeZa
{
    public class RandomUtility
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// A random string of letters and digits of the given length.
        /// </summary>
        public string GenRandom(int length)
        {
            // A length of 0 gives an empty string; a negative length makes the array creation
            // throw OverflowException.
            byte[] random = new byte[length];
            using (var generator = new RNGCryptoServiceProvider())
                generator.GetBytes(random);
            var result = new StringBuilder(length);
            foreach (byte b in random)
                result.Append(Characters[b % Characters.Length]);
            return result.ToString();
        }
    }
}
