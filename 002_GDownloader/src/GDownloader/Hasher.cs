using System.IO.Hashing;
using System.Security.Cryptography;

namespace GDownloader
{
    public static class Hasher
    {
        public static byte[] ComputeSHA256(byte[] data) => SHA256.HashData(data);

        public static string ComputeSHA256HexString(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

        /// <summary>
        /// Lowercase hex of the XxHash128 of the first length bytes, 32 characters.
        /// </summary>
        public static string ComputeXxHash128Lower(byte[] buffer, int length) =>
            Convert.ToHexStringLower(XxHash128.Hash(buffer.AsSpan(0, length)));
    }
}
