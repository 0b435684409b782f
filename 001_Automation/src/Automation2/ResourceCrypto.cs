/*
 * Decrypts AES-CBC data whose first 16 bytes are the IV, either from a byte array or from a
 * resource embedded in the executing assembly, and decodes the result as UTF-8 text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Automation2
{
    // Decrypts embedded resources: a 16-byte IV followed by the AES-CBC ciphertext.
    public static class ResourceCrypto
    {
        private static readonly byte[] Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

        public static string DecryptResource(string resourceName)
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // A resource name that is not found in the assembly returns null instead of
                // throwing.
                if (resource == null) return null;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    resource.CopyTo(memoryStream);
                    return Decrypt(memoryStream.ToArray());
                }
            }
        }

        public static string Decrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = data[..16];
                // The IV is passed directly to DecryptCbc. Input shorter than 16 bytes, or padding
                // that fails the PKCS7 check, makes this throw.
                byte[] decrypted = aes.DecryptCbc(data.AsSpan(16), data[..16], PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(decrypted);
            }
        }
    }
}
