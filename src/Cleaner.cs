/*
 * Declares the Cleaner class, which has no members.
 */
namespace Mirinex.Cache.AWS_S3
{
    public class Cleaner
    {
    }
}
