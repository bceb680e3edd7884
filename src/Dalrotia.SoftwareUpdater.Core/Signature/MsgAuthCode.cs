using System;
using System.Security.Cryptography;
using System.Text;
using Dalrotia.SoftwareUpdater.Core.Licensing;

namespace Dalrotia.SoftwareUpdater.Core.Signature
{
    /// <summary>
    /// HMAC-SHA256 of the files the product signs itself (32 bytes). The key comes from the hidden
    /// resource Kr reads; without it there is no key, and no code is made or accepted.
    /// </summary>
    public class MsgAuthCode
    {
        private byte[] key;

        public void Initialize()
        {
            var secret = new Kr().Fetch();
            key = string.IsNullOrEmpty(secret) ? null : Encoding.UTF8.GetBytes(secret);
        }

        public byte[] MacDataSha256(byte[] data)
        {
            if (key == null)
            {
                throw new InvalidOperationException("No message authentication key");
            }

            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }
    }
}
