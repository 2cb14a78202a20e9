using System.Security.Cryptography;

namespace VPNUtils
{
    /// <summary>
    /// Keys handed to the Tunnel UI.
    /// </summary>
    public static class ProtectionHelper
    {
        private const int C_KEY_SIZE = 32;

        /// <summary>
        /// A fresh random 256-bit key.
        /// </summary>
        public static byte[] GenerateKey()
        {
            byte[] key = new byte[C_KEY_SIZE];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            return key;
        }
    }
}
