using System.IO;
using System.IO.Compression;

namespace com.torvinex.network {
    public static class NetworkUtils {
        /// <summary>
        /// 4 bytes, big-endian
        /// </summary>
        public static byte[] intToByteArray(int value) {
            // For example, 300 gives {0, 0, 1, 44}: 300 >> 8 = 1, and (byte)300 keeps the low 44.
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static int byteArrayToInt(byte[] bytes) {
            // Only bytes 0 to 3 are read, so a whole frame body can be passed to get the header
            // length at its start. A first byte of 0x80 or more gives a negative int.
            return bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3];
        }

        /// <summary>
        /// Unpacks gzip data
        /// </summary>
        public static byte[] Decompress(byte[] data) {
            using (MemoryStream result = new MemoryStream())
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) {
                // The whole gzip stream is copied out before either stream is disposed.
                gzip.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}
