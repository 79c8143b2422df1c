/*
 * Normalizes identifiers such as cache keys: lowercase, accents dropped, and every character
 * outside the allowed ranges replaced.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Mirinex.Cache.AWS_S3
{
    static class TextUtil
    {
        /// <summary>
        /// Each entry of allowedCharsRegex is one part of a regex character class, e.g. "a-z" or
        /// @"\-"; so "Élan Vital!" with a-z and "_" becomes "elan_vital_".
        /// </summary>
        internal static string NormalizeToPureTextLower(string text, string[] allowedCharsRegex, string replacement)
        {
            // Decomposing splits "é" into "e" and a combining accent, which is then dropped.
            string plain = new string(text.ToLowerInvariant().Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                .Normalize(NormalizationForm.FormC);

            return Regex.Replace(plain, "[^" + string.Join("", allowedCharsRegex) + "]", replacement);
        }
    }
}
