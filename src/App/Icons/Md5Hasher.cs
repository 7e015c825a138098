/*
 * Computes the 16-byte MD5 hash of a byte array, disposing the algorithm afterwards.
 */
namespace App.Icons
{
    internal static class Md5Hasher
    {
        public static byte[] ComputeMd5(byte[] A_0)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create()) { return md5.ComputeHash(A_0); }
        }
    }
}
