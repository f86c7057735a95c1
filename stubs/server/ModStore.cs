// Stand-in for the game's server: the mods of the data folder, hashed, packed and kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Communication;
using Communication.Enums;

namespace StandInServer
{
    /// <summary>
    /// Reads data/mods: one folder a mod, with mod.json (its description, type, tags and folders)
    /// and its files under files/, laid out as they are installed.
    /// </summary>
    public class ModStore
    {
        public class ModEntry
        {
            public ModDescription Description;
            public string Identifier;
            public ModType Type;
            public string[] Tags = Array.Empty<string>();
            public Dictionary<string, FolderType> Folders = new Dictionary<string, FolderType>();
            public bool DeleteOnUninstall = true;
            [JsonIgnore]
            public DateTime LastWrite;
        }

        private readonly List<ModEntry> _mods = new List<ModEntry>();
        /// <summary>Gzipped bytes by upper-case hex hash: each file under its SHA-256, each ModContent under its hash.</summary>
        private readonly Dictionary<string, byte[]> _storage = new Dictionary<string, byte[]>();
        /// <summary>Unpacked file bytes by upper-case hex SHA-256.</summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public ModStore(string modsFolder)
        {
            if (!Directory.Exists(modsFolder))
                return;
            foreach (var folder in Directory.GetDirectories(modsFolder).OrderBy(f => f))
                _mods.Add(Load(folder));
        }

        /// <summary>Unix seconds of the newest map file; 0 without maps.</summary>
        public long LastMapsUpdateTime => _mods.Where(m => m.Type == ModType.Map)
            .Select(m => new DateTimeOffset(m.LastWrite).ToUnixTimeSeconds()).DefaultIfEmpty(0).Max();

        public ModDescription ById(int id) => _mods.FirstOrDefault(m => m.Description.Id == id)?.Description;

        public ModDescription ByIdentifier(string identifier) => _mods.FirstOrDefault(m => m.Identifier == identifier)?.Description;

        public ModDescription[] List(ModType type, string tag) => _mods
            .Where(m => m.Type == type && (string.IsNullOrEmpty(tag) || m.Tags.Contains(tag)))
            .Select(m => m.Description).ToArray();

        public byte[] Stored(string hex) => _storage.GetValueOrDefault(hex.ToUpperInvariant());

        public byte[] File(string hex) => _files.GetValueOrDefault(hex.ToUpperInvariant());

        private ModEntry Load(string folder)
        {
            var mod = JsonConvert.DeserializeObject<ModEntry>(System.IO.File.ReadAllText(Path.Combine(folder, "mod.json")));
            var content = new ModContent();
            foreach (var pair in mod.Folders)
                content.folders[pair.Key] = pair.Value;

            long packed = 0, unpacked = 0;
            var filesFolder = Path.Combine(folder, "files");
            foreach (var path in Directory.GetFiles(filesFolder, "*", SearchOption.AllDirectories).OrderBy(p => p))
            {
                var bytes = System.IO.File.ReadAllBytes(path);
                var hex = Convert.ToHexString(SHA256.HashData(bytes));
                var description = new ModContent.FileDescription { fullFileHash = Convert.FromHexString(hex), deleteOnUninstall = mod.DeleteOnUninstall };
                for (int offset = 0; offset < bytes.Length; offset += ModContent.ChunkSize)
                    description.fileChunkHash.Add(SHA256.HashData(bytes.AsSpan(offset, Math.Min(ModContent.ChunkSize, bytes.Length - offset))));
                // Installed paths are Windows paths, as the client joins them.
                content.files[Path.GetRelativePath(filesFolder, path).Replace('/', '\\')] = description;

                _files[hex] = bytes;
                _storage[hex] = Gzip(bytes);
                packed += _storage[hex].Length;
                unpacked += bytes.Length;
                var written = System.IO.File.GetLastWriteTimeUtc(path);
                if (written > mod.LastWrite)
                    mod.LastWrite = written;
            }

            // The folders between an INSTALLABLE_MOD folder and its files are listed too, or the
            // client's StrictFilesDeleter deletes them while the mod installs.
            foreach (var modFolder in mod.Folders.Where(f => f.Value == FolderType.INSTALLABLE_MOD).Select(f => f.Key))
                foreach (var file in content.files.Keys.Where(k => k.StartsWith(modFolder + "\\", StringComparison.OrdinalIgnoreCase)))
                    for (var end = file.LastIndexOf('\\'); end > modFolder.Length; end = file.LastIndexOf('\\', end - 1))
                        content.folders.TryAdd(file.Substring(0, end), FolderType.GAME_FOLDER);

            var serialized = new MemoryStream();
            using (var writer = new Serializer(serialized))
                content.Serialize(writer);
            var contentHash = SHA256.HashData(serialized.ToArray());
            _storage[Convert.ToHexString(contentHash)] = Gzip(serialized.ToArray());

            mod.Description.PackedSize = packed;
            mod.Description.UnpackedSize = unpacked;
            mod.Description.ModContentHash = contentHash;
            return mod;
        }

        private static byte[] Gzip(byte[] bytes)
        {
            var packed = new MemoryStream();
            using (var gz = new GZipStream(packed, CompressionLevel.Optimal, true))
                gz.Write(bytes);
            return packed.ToArray();
        }
    }
}
