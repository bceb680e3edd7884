using System.Security;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Copies the text (the patch engine's licence code) into a read-only SecureString.
        /// </summary>
        public static SecureString MakeSecureString(this string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }
    }
}
