using System;
using System.Security.Cryptography;
using System.Text;

namespace Bellanor {
    public static class Md5 {
        /// <summary>
        /// Returns the MD5 of the input's UTF-8 bytes as 32 lowercase hex characters. A null input
        /// throws.
        /// </summary>
        public static string Hash(string input) {
            // Create a new instance of the MD5CryptoServiceProvider object.
            using(MD5 md5Hash = MD5.Create()) {
                // Convert the input string to a byte array and compute the hash.
                return Hash(md5Hash, input );
            }
        }

        private static string Hash(MD5 md5Hash, string input) {
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++) {
                // x2 pads each byte to two lowercase digits, so 0x0A becomes 0a.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
    }
}
