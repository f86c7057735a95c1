/*
 * Describes what a mod installs, as files keyed by relative path plus the folders it owns, and
 * writes or reads that in the binary wire format. Serialize and Deserialize must mirror each other
 * field for field. First comes a file count. Each file then has its path, a presence flag and, if
 * present, the whole-file hash, a chunk count, each chunk hash and the uninstall flag. Last come a
 * folder count, then each folder's path and its type as an int.
 */
using System.Collections.Generic;
using Communication.Enums;

namespace Communication
{
    /// <summary>
    /// What a mod installs: each file by its path relative to the install folder, and the folders
    /// it owns. A file whose description is null should not exist.
    /// </summary>
    public class ModContent
    {
        /// <summary>
        /// One chunk hash covers 32 KiB. A 100000-byte file spans 4 chunks, and the last chunk
        /// holds 1696 bytes.
        /// </summary>
        public const int ChunkSize = 32768;

        public Dictionary<string, FileDescription> files = new Dictionary<string, FileDescription>();
        public Dictionary<string, FolderType> folders = new Dictionary<string, FolderType>();

        public class FileDescription
        {
            /// <summary>SHA-256 of the whole file.</summary>
            public byte[] fullFileHash;
            /// <summary>SHA-256 of each 32 KiB chunk, in order.</summary>
            public List<byte[]> fileChunkHash = new List<byte[]>();
            public bool deleteOnUninstall;
        }

        public void Serialize(Serializer writer)
        {
            writer.Write(files.Count);
            foreach (var file in files)
            {
                writer.Write(file.Key);
                writer.Write(file.Value != null);
                if (file.Value == null)
                    continue;
                // Id32 insists on 32 bytes, so a hash of another length throws ArgumentException
                // here, after the path and flag are already written.
                writer.Write(new Id32(file.Value.fullFileHash));
                writer.Write(file.Value.fileChunkHash.Count);
                foreach (var chunk in file.Value.fileChunkHash)
                    writer.Write(new Id32(chunk));
                writer.Write(file.Value.deleteOnUninstall);
            }
            writer.Write(folders.Count);
            foreach (var folder in folders)
            {
                writer.Write(folder.Key);
                // The folder type is stored as its int value, so reordering the FolderType members
                // would change what stored data means.
                writer.Write((int)folder.Value);
            }
        }

        public static ModContent Deserialize(Deserializer reader)
        {
            var content = new ModContent();
            // The loop counts down from the stored count, so a zero or negative count reads no
            // entries.
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                var path = reader.ReadString();
                FileDescription description = null;
                if (reader.ReadBoolean())
                {
                    description = new FileDescription { fullFileHash = reader.ReadId32().ToArray() };
                    for (int j = reader.ReadInt32(); j > 0; j--)
                        description.fileChunkHash.Add(reader.ReadId32().ToArray());
                    description.deleteOnUninstall = reader.ReadBoolean();
                }
                // This is an indexer assignment, so a path that appears twice keeps its last
                // description.
                content.files[path] = description;
            }
            for (int i = reader.ReadInt32(); i > 0; i--)
                content.folders[reader.ReadString()] = (FolderType)reader.ReadInt32();
            return content;
        }
    }
}
