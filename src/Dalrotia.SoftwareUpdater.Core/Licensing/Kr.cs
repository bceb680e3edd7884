/*
 * Reads an encrypted text resource embedded in the executing assembly and returns its decrypted
 * text. It returns an empty string when the resource is absent or its first line is empty. Only
 * the first line is used: it is decoded from base64 and then decrypted with a Rijndael cipher
 * whose key and IV are set in code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class Kr
    {
        public string Fetch()
        {
            string decryptedData;

            // The resource name is the assembly name plus Licensing.KrRes.txt. If the file was
            // embedded under any other name, the lookup returns null and Fetch returns an empty
            // string.
            var filename = $"{Assembly.GetExecutingAssembly().GetName().Name}.Licensing.KrRes.txt";
            var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename);

            if (resourceStream == null)
            {
                return string.Empty;
            }

            var base64String = new StreamReader(resourceStream).ReadLine();

            if (string.IsNullOrEmpty(base64String))
            {
                return string.Empty;
            }

            // Text that is not valid base64 throws FormatException here. Nothing in this method
            // catches it, so it reaches the caller.
            var encryptedData = Convert.FromBase64String(base64String);

            using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
            {
                rijndaelManaged.Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
                rijndaelManaged.IV = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

                ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
                CryptoStream cryptoStream = null;
                try
                {
                    cryptoStream = new CryptoStream(new MemoryStream(encryptedData), cryptoTransform, CryptoStreamMode.Read);
                    using (StreamReader streamReader = new StreamReader(cryptoStream))
                    {
                        // From here the StreamReader owns the CryptoStream and disposes it.
                        // Clearing the local stops the finally block from disposing it a second
                        // time, and the finally still disposes it if the reader's constructor
                        // throws.
                        cryptoStream = null;
                        decryptedData = streamReader.ReadToEnd();
                    }
                }
                finally
                {
                    cryptoStream?.Dispose();
                }
            }

            return decryptedData;
        }
    }
}
