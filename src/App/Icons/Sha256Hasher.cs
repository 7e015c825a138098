/*
 * Computes the 32-byte SHA-256 hash of a byte array, disposing the algorithm afterwards.
 */
namespace App.Icons
{
    internal static class Sha256Hasher
    {
        public static byte[] ComputeSha256(byte[] A_0)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create()) { return sha256.ComputeHash(A_0); }
        }
    }
}
