/*
 * Unpacks each mod file from its gzip archive into the target folder and checks the result against
 * the expected SHA-256. RunInternal drains the input queue, finding each archive at XX\YY\hash.gz
 * under archPath, the layout that ModFilesDownloader writes. Archives that are empty, fail to
 * decompress or unpack to the wrong hash are listed in corruptFiles, and processing goes on. For
 * the last two cases, the last such error is thrown once the queue is drained. Any other exception
 * stops unpacking at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Communication;
using System.IO.Compression;
using System.Security.Cryptography;
using static Communication.ModContent;
using System.Collections.Concurrent;
using Serilog;

namespace LantaDor.Mods
{
    class ModFilesUnpacker : PipelineProcessor<KeyValuePair<string, FileDescription>, KeyValuePair<string, FileDescription>>
    {
        private string path;
        private string archPath;
        object createDirLocker = new object();

        /// <summary>
        /// Archive paths found bad while unpacking; entries can come from several threads.
        /// </summary>
        public ConcurrentBag<string> corruptFiles = new ConcurrentBag<string>();

        public ModFilesUnpacker(string path, string archPath)
        {
            Name = "UnpackFiles";
            this.archPath = archPath;
            this.path = path;
        }

        protected override void RunInternal()
        {
            InvalidDataException exception = null;
            var sha256 = SHA256.Create();
            foreach (var chunk in inputData.GetConsumingEnumerable())
            {
                // Counted before the path check, so skipped entries still count as processed.
                Interlocked.Increment(ref curCount);
                Operation = chunk.Key;
                if (!IsInsideBasePath(chunk.Key))
                {
                    Log.Warning("Mod file path outside of target folder skipped\n" + chunk.Key);
                    continue;
                }
                var hex = new Id32(chunk.Value.fullFileHash).ToHEXString();
                    var filePath = hex.Substring(0, 2) + "\\" + hex.Substring(2, 2) + "\\" + hex + ".gz";
                // Creates the target's parent folder, which may lie several levels below path.
                CheckFolder(Path.GetDirectoryName(path + "\\" + chunk.Key));
                try
                {
                    // For this one hash the target is created as an empty file and no archive is
                    // opened.
                    if (hex == "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855")
                    {
                        using (new FileStream(path + "\\" + chunk.Key, FileMode.Create, FileAccess.ReadWrite, FileShare.None)) { }
                        continue;
                    }
                    using (var filestream = new FileStream(archPath + "\\" + filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072))
                    {
                        filestream.Position = 0;
                        // FileMode.Create truncates any existing target before anything is
                        // written.
                        using (var fstr = new FileStream(path + "\\" + chunk.Key, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 131072))
                        {
                            using (var gz = new GZipStream(filestream, CompressionMode.Decompress))
                            {
                                // An empty archive is recorded as corrupt but raises no error, and
                                // the target is left empty.
                                if (filestream.Length == 0)
                                {
                                    Log.Warning("Archive file empty\n" + archPath + "\\" + filePath + "\n" + path + "\\" + chunk.Key);
                                    corruptFiles.Add(archPath + "\\" + filePath);
                                }
                                else
                                {
                                    gz.CopyTo(fstr);
                                    // The target was opened for read and write, so it can be
                                    // rewound and hashed without a second open.
                                    fstr.Position = 0;
                                    var hashS = new Id32(sha256.ComputeHash(fstr)).ToHEXString();
                                    if (hex != hashS)
                                        throw new InvalidDataException();
                                }
                            }
                        }
                    }
                }
                catch (InvalidDataException e)
                {
                    exception = e;
                    Log.Error(e, "InvalidDataException\n" + archPath + "\\" + filePath + "\n" + path + "\\" + chunk.Key);
                    corruptFiles.Add(archPath + "\\" + filePath);
                }
                catch (Exception e)
                {
                    // Any other failure, such as an I/O error, is logged and stops unpacking.
                    Log.Error(e, "Error while unpacking mod files");
                    throw;
                }
            }
            // Only the last InvalidDataException is rethrown, after every file has been tried.
            if (exception != null)
                throw exception;
        }

        private void CheckFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                lock (createDirLocker)
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
            }
        }

        private bool IsInsideBasePath(string relativePath)
        {
            try
            {
                // Same containment check as in GameFilesScanner: the trailing separator stops a
                // sibling folder with the same prefix from passing, and a path that cannot be
                // resolved counts as outside.
                var basePath = Path.GetFullPath(path + "\\");
                var fullPath = Path.GetFullPath(path + "\\" + relativePath);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
