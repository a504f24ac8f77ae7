/*
 * Static helpers for the wire format: 32-bit big-endian length encoding and decoding, plus gzip
 * decompression.
 */
using ICSharpCode.SharpZipLib.GZip;
using System.IO;

namespace com.torvinex.network
{
    public class NetworkUtils
    {
        /// <summary>
        /// Writes the most significant byte first, so 258 gives {0, 0, 1, 2}.
        /// </summary>
        public static byte[] intToByteArray(int len)
        {
            return new byte[] {
                        (byte)(len >> 24),
                        (byte)(len >> 16),
                        (byte)(len >> 8),
                        (byte)(len)
                };
        }

        /// <summary>
        /// Folds the bytes in big-endian order, so {0, 0, 1, 2} gives 258. With more than four
        /// bytes, the earlier bytes are shifted out of the int.
        /// </summary>
        public static int byteArrayToInt(byte[] data)
        {
            int value = 0;
            for (int i = 0; i < data.Length; i++)
            {
                value = (value << 8) + (data[i] & 0xFF);
            }
            return value;
        }

        /// <summary>
        /// Reads the whole gzip stream in 4096-byte chunks until Read returns 0, then returns all
        /// decompressed bytes.
        /// </summary>
        public static byte[] Decompress(byte[] gzip)
        {
            using (GZipInputStream stream = new GZipInputStream(new MemoryStream(gzip)))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }
    }
}
