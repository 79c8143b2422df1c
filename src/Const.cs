/*
 * Lists the character ranges allowed in normalized object keys, which CacheProviderAsync passes to
 * TextUtil.
 */
namespace Mirinex.Cache.AWS_S3
{
    class Const
    {

        //a - z characters flag
        //0 - 9 numbers flag

        internal static string[] DefaultAllowedCharsRegexForNormalizedIdentifierForAWS = new[] { "a-z", "0-9", ".", @"\-", "_", "/" };
    }

}
