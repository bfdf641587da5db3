/*
 * Reads a fixed byte table as ASCII text, one character per byte; the tests set the result as
 * ZipOutputStream.Password.
 */
using System.Text;

namespace GameLoader.FileSystem.Utils
{
    public static class CryptoUtils
    {
        private static readonly byte[] pkgBytes =
        {
            0x47, 0x6c, 0x50, 0x6b, 0x67, 0x2d, 0x37, 0x34, 0x23, 0x71, 0x52, 0x39, 0x78, 0x21, 0x5a, 0x35
        };

        // The password of the game's packages.
        public static string GetPkgBytesString()
        {
            return Encoding.ASCII.GetString(pkgBytes);
        }
    }
}
