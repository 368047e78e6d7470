// Stand-in for the maker's compression library (Valraria.Mobile.Compression), which can't be had here: hands on to System.IO.Compression.DeflateStream, strings as UTF-8.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Valraria.Mobile.Compression
{
    public class DeflateCompression
    {
        public static byte[] CompressBuffer(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
                deflate.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static byte[] DecompressBuffer(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                inflate.CopyTo(output);
            return output.ToArray();
        }

        public static byte[] CompressString(string text)
        {
            return CompressBuffer(Encoding.UTF8.GetBytes(text));
        }

        public static string DecompressString(byte[] data)
        {
            return Encoding.UTF8.GetString(DecompressBuffer(data));
        }
    }
}
