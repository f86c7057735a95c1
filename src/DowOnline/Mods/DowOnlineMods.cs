using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Communication;

namespace DowOnline.Mods
{
    /// <summary>
    /// A ModContent travels serialized and gzipped; its hash is the SHA-256 of the serialized bytes.
    /// </summary>
    public static class DowOnlineMods
    {
        public static ModContent ReadModContentFromGzippedStream(Stream stream)
            => ReadModContentFromGzippedStream(stream, null);

        /// <summary>
        /// With an expected hash, content whose hash differs is refused with InvalidDataException.
        /// </summary>
        public static ModContent ReadModContentFromGzippedStream(Stream stream, Id32 expectedHash)
        {
            var serialized = new MemoryStream();
            using (var gz = new GZipStream(stream, CompressionMode.Decompress, true))
                gz.CopyTo(serialized);

            if (expectedHash != null && new Id32(SHA256.HashData(serialized.ToArray())) != expectedHash)
                throw new InvalidDataException("Mod content hash mismatch");

            serialized.Position = 0;
            using var reader = new Deserializer(serialized);
            return ModContent.Deserialize(reader);
        }
    }
}
