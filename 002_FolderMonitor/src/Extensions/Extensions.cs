using System;
using System.Text;
using Newtonsoft.Json;
using Serilog.Core;
using Serilog.Events;

namespace FolderMonitor.Extensions
{
    /// <summary>
    /// Provides some extension helpers
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Base64 encode a string.
        /// </summary>
        /// <param name="plainText">String to encode.</param>
        /// <returns>Base64 encoded string of the original content</returns>
        public static string Base64Encode(this string plainText)
        {
            // Null, empty and whitespace-only input all return an empty string, so whitespace is
            // never encoded. Other text is encoded as UTF-8 bytes.
            if (string.IsNullOrWhiteSpace(plainText))
            {
                return string.Empty;
            }

            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
    }
}
