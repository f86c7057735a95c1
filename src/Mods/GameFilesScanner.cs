/*
 * Compares the files listed in a mod content description against what is on disk under a base
 * path, and forwards the entries that still need to be supplied. RunInternal drains a concurrent
 * bag of file entries, so it can run on several threads without handling any entry twice. An entry
 * whose on-disk SHA-256 matches its expected full-file hash is dropped. If an existing file does
 * not match, or the entry has no description, the file is deleted when deleteFiles is set. Every
 * entry that has a description and was not dropped is passed to output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Communication; using Communication.Enums;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace LantaDor.Mods
{
    class GameFilesScanner : PipelineProcessor<object, KeyValuePair<string, Communication.ModContent.FileDescription>>
    {
        private ConcurrentBag<KeyValuePair<string, ModContent.FileDescription>> files;
        private ConcurrentBag<KeyValuePair<string, FolderType>> folders;
        private string path;
        private bool deleteFiles;

        public GameFilesScanner(Communication.ModContent modContent, IOutput<KeyValuePair<string, Communication.ModContent.FileDescription>> output, string path, bool deleteFiles = true)
        {
            Name = "ScanGameFiles";
            this.files = new ConcurrentBag<KeyValuePair<string, ModContent.FileDescription>>(modContent.files);
            this.folders = new ConcurrentBag<KeyValuePair<string, FolderType>>(modContent.folders);
            this.totalCount = files.Count + folders.Count;
            this.output = output;
            this.path = path;
            this.deleteFiles = deleteFiles;
        }

        protected override void RunInternal()
        {
            // One hasher per RunInternal call, because a SHA256 instance is not meant to be shared
            // between threads.
            using var sha256 = SHA256.Create();
            while (files.TryTake(out var file))
            {
                Interlocked.Increment(ref curCount);
                // Entries whose relative path resolves outside the base folder are skipped
                // entirely: nothing is deleted or forwarded for them, though they still count as
                // processed.
                if (!IsInsideBasePath(file.Key))
                    continue;
                if (File.Exists(path + "\\" + file.Key))
                {
                    Operation = path + "\\" + file.Key;
                    if (file.Value != null)
                    {
                        using (var stream = File.Open(path + "\\" + file.Key, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            stream.Position = 0;
                            // An identical file needs no work, so the entry is neither deleted nor
                            // forwarded.
                            if (new Id32(sha256.ComputeHash(stream)) == new Id32(file.Value.fullFileHash))
                                continue;
                        }
                    }
                    // Reached for a hash mismatch or for an entry with no description; the
                    // existing file is removed whether or not anything is forwarded for it.
                    if(deleteFiles)
                        File.Delete(path + "\\" + file.Key);
                }
                // Entries with a null description are never forwarded, so for them this loop can
                // only delete.
                if(file.Value != null)
                    output.Add(file);
            }
        }

        private bool IsInsideBasePath(string relativePath)
        {
            try
            {
                // The trailing separator stops a sibling such as C:\Game2 from matching the base
                // C:\Game. For example, the relative path ..\x resolves to C:\x and is rejected.
                // Any path that Path.GetFullPath refuses counts as outside.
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
