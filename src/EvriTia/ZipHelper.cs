/*
 * Compresses a string as UTF-8 into a GZip byte array and reverses the process.
 */
using System.Text;
using System.IO.Compression;
using System.IO;

namespace EvriTia {
    public static class ZipHelper {
        public static byte[] Zip(string textToZip) {
            var byteArray = Encoding.UTF8.GetBytes(textToZip);
            // write destination
            using (var outFile = new MemoryStream()) {
                // create zip stream for compression
                using (var zip = new GZipStream(outFile, CompressionMode.Compress)) {
                    zip.Write(byteArray, 0, byteArray.Length);
                }
                // The GZipStream is disposed before ToArray so that its final compressed block has
                // been flushed into the memory stream.
                return outFile.ToArray();
            }
        }
        public static string Unzip(byte[] zippedBuffer) {
            using (var inStream = new MemoryStream(zippedBuffer)) {
                using (var zip = new GZipStream(inStream, CompressionMode.Decompress)) {
                    // StreamReader defaults to UTF-8, which matches the encoding Zip uses.
                    using (var streamReader = new StreamReader(zip)) {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }
    }
}
