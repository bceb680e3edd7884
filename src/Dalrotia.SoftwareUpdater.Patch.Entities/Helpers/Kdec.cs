/*
 * Reads a base64 key line and a base64 IV line from an embedded resource, uses them to
 * Rijndael-decrypt a fixed base64 ciphertext, and returns the plaintext. It returns an empty
 * string when the resource can't be found or either line is empty.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Helpers
{
    public class Kdec
    {
        public string Fetch()
        {
            // The lookup name is the assembly name plus Helpers.KdecRes.txt, so the resource must
            // be embedded under exactly that name or the method returns empty.
            string masterKeyResourcePath = Assembly.GetExecutingAssembly().GetName().Name 
                + @".Helpers.KdecRes.txt";

            var masterKeyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(masterKeyResourcePath);

            if (masterKeyStream == null)
            {
                return string.Empty;
            }
        
            var sr = new StreamReader(masterKeyStream);

            string key = sr.ReadLine(); 
            string iv = sr.ReadLine();

            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(iv))
            {
                return string.Empty;
            }


            // Text that isn't valid base64 throws FormatException here, and nothing catches it.
            var key64 = Convert.FromBase64String(key);
            var iv64 = Convert.FromBase64String(iv);

            string result;
            using(var aes = new RijndaelManaged())
            {
                // A key or IV whose length Rijndael doesn't accept throws when assigned.
                aes.Key = key64;
                aes.IV = iv64;
                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                var ms = new MemoryStream(Convert.FromBase64String(
                    "cKY8sUDPGa8H3AMUTcI6g5fT6bz1f5p7vRm5XUdSR0g="));
                try
                {
                    using(
                        StreamReader reader = new StreamReader(
                            new CryptoStream(ms, decryptor, CryptoStreamMode.Read)))
                    {
                        // Once the reader owns the crypto stream, ms is set to null, so the
                        // finally block disposes it only if building the reader chain threw first.
                        ms = null;
                        result = reader.ReadToEnd();
                    }
                }
                finally
                {
                    if (ms != null)
                    {
                        ms.Dispose();
                    }
                }
            }
            return result;
        }
    }
}
