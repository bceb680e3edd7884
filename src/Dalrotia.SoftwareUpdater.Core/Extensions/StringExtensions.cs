/*
 * Adds small string helpers as extension methods: a null-or-empty test, case-insensitive ordinal
 * comparison, quote stripping passed on to Helper, and a test for absolute web addresses.
 */
using System;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.Core.Extensions
{
    public static class StringExtensions
    {
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string RemoveSurroundingQuotes(this string value)
        {
            return Helper.RemoveSurroundingQuotes(value);
        }

        public static bool IsEqualTo(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An absolute http or https address.
        /// </summary>
        public static bool IsUrl(this string value)
        {
            Uri uri;
            // Relative paths and other schemes such as ftp or file give false, and so does null,
            // since TryCreate fails on it.
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
