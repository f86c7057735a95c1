using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Communication;
using Communication.Enums;
using DowOnline.Api.Server;
using DowOnline.Mods;
using LantaDor.Models;
using Serilog;

namespace LantaDor.Mods
{
    public class ModInstaller : IModInstaller
    {
        private static readonly ServerHttpClient _dowOnlineHttpClient = Server.hc;
        private string path, archPath;

        public ModContent content;
        private GameFilesScanner gameFilesScanner;
        private ModFilesDownloader modFilesDownloader;
        private ModFilesUnpacker modFilesUnpacker;
        private StrictFilesDeleter strictFilesDeleter;

        /// <summary>
        /// Builds a new array on every read, in the order scan, delete, download, unpack.
        /// </summary>
        public IProgressTask[] Progress
        {
            get => new IProgressTask[]
                {gameFilesScanner, strictFilesDeleter, modFilesDownloader, modFilesUnpacker};
        }

        public ModInstaller(string path, ModContent content, string archPath) 
        {
            this.content = content;
            // A relative path is resolved against the current directory. The parameter is then
            // overwritten so every stage below gets the same absolute path.
            this.path = System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.GetFullPath(path);
            path = this.path;
            this.archPath = archPath;

            // Stages are built consumer first, because each one takes the stage it feeds: scanner
            // to downloader to unpacker.
            strictFilesDeleter = new StrictFilesDeleter(content, path);
            modFilesUnpacker = new ModFilesUnpacker(path, archPath);
            modFilesDownloader = new ModFilesDownloader(archPath, modFilesUnpacker);
            gameFilesScanner = new GameFilesScanner(content, modFilesDownloader, path, true);
        }

        public async Task Install()
        {
            try
            {
                List<Task> tasks = new List<Task>();
                var thrCount = Environment.ProcessorCount;
                // Deleter, scanner and downloader start together. The downloader consumes whatever
                // the scanner adds while the scanner is still running.
                tasks.Add(strictFilesDeleter.Run(1));
                tasks.Add(gameFilesScanner.Run(thrCount));
                tasks.Add(modFilesDownloader.Run(1));
                // The unpacker is started only after the scanner has finished. A scanner failure
                // surfaces here, before the unpacker is ever started.
                await tasks[1];
                tasks.Add(modFilesUnpacker.Run(thrCount));
                foreach (var task in tasks)
                    await task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing mod");
                throw;
            }
            finally
            {
                // Runs on success and on failure. Delete errors are swallowed so they cannot
                // replace an exception already being thrown.
                foreach (var file in modFilesUnpacker.corruptFiles)
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Keys are the first character of each path, taken as a drive letter. When archive and
        /// install share a drive, their sizes are summed: packed 2 GB plus unpacked 5 GB on "d"
        /// needs 7 GB there. Returns the first drive without enough space, or null when all fit.
        /// </summary>
        public string CheckFreeSpace(long packedSize, long unpackedSize)
        {
            var folders = new Dictionary<string, long>();
            folders[archPath.Substring(0, 1).ToLower()] = packedSize;
            if (folders.ContainsKey(path.Substring(0, 1).ToLower()))
                folders[path.Substring(0, 1).ToLower()] += unpackedSize;
            else
                folders[path.Substring(0, 1).ToLower()] = unpackedSize;

            return folders
                .FirstOrDefault(x => new DriveInfo(x.Key).AvailableFreeSpace < x.Value).Key;
        }

        /// <summary>
        /// Checks only that each file exists and stops at the first missing one. An empty file list
        /// gives true.
        /// </summary>
        public async Task<bool> VerifyFast()
        {
            return await Task.Run(() =>
            {
                var res = true;
                foreach (var i in content.files)
                    if (!System.IO.File.Exists(path + "\\" + i.Key))
                    {
                        res = false;
                        break;
                    }

                return res;
            });
        }

        /// <summary>
        /// Items the scanner emits are what it would hand to the downloader during Install. None
        /// emitted means the install matches the content.
        /// </summary>
        public async Task<bool> VerifySlow()
        {
            var dummyOutput = new DummyOutput<KeyValuePair<string, ModContent.FileDescription>>();
            var scanner = new GameFilesScanner(content, dummyOutput, path, false);
            await scanner.Run(Environment.ProcessorCount);

            return dummyOutput.values.Count == 0;
        }

        public async Task<int> VerifyFastCount()
        {
            return await Task.Run(() =>
            {
                var res = 0;
                foreach (var i in content.files)
                    if (System.IO.File.Exists(path + "\\" + i.Key))
                    {
                        res++;
                    }

                return res;
            });
        }

        public async Task<int> VerifySlowCount()
        {
            var dummyOutput = new DummyOutput<KeyValuePair<string, ModContent.FileDescription>>();
            var scanner = new GameFilesScanner(content, dummyOutput, path, false);
            await scanner.Run(Environment.ProcessorCount);

            // With 100 content files and 3 emitted by the scanner, this returns 97.
            return content.files.Count - dummyOutput.values.Count;
        }

        /// <summary>
        /// Returns at once while the work runs in the background. Callers poll the returned model,
        /// whose Done is set on success and on failure alike.
        /// </summary>
        public ProgressTaskModel Uninstall()
        {
            var returns = new ProgressTaskModel(0, "", "ModUninstalling");
            Task.Factory.StartNew(() =>
            {
                try
                {
                    float progress = 0;

                    // Only files with a description marked deleteOnUninstall are removed. All
                    // other files are left in place.
                    var files = content.files.Where(x => x.Value != null && x.Value.deleteOnUninstall).ToArray();
                    var modFolders = content.folders.Where(x => x.Value == FolderType.INSTALLABLE_MOD).ToArray();
                    // Longest paths first, so nested mod folders are deleted before the folders
                    // that contain them.
                    Array.Sort(modFolders, (a, b) => -a.Key.Length.CompareTo(b.Key.Length));

                    foreach (var pair in files)
                    {
                        progress++;
                        // Both loops share one denominator, so progress reaches 1 after the last
                        // folder.
                        returns.Progress = progress / (files.Length + modFolders.Length);
                        if (System.IO.File.Exists(path + "\\" + pair.Key))
                            System.IO.File.Delete(path + "\\" + pair.Key);
                    }

                    foreach (var pair in modFolders.Where(x => x.Value == FolderType.INSTALLABLE_MOD))
                    {
                        progress++;
                        returns.Progress = progress / (files.Length + modFolders.Length);

                        // A folder that fails to delete is logged, and the remaining folders are
                        // still tried.
                        try
                        {
                            Directory.Delete(path + "\\" + pair.Key, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Could not delete mod folder {modFolder}", pair.Key);
                        }
                    }

                    returns.Done = true;
                }
                catch(Exception e)
                {
                    returns.Done = true;
                    Log.Error(e, "Error occured while uninstalling mod");
                }
            });
            return returns;
        }

        /// <summary>
        /// Waits for the uninstall that Uninstall() starts.
        /// </summary>
        async Task IModInstaller.Uninstall()
        {
            // Polls every millisecond until Done. Uninstall errors are only logged, so this never
            // throws them.
            var progress = Uninstall();
            while (!progress.Done)
                await Task.Delay(1);
        }

        /// <summary>
        /// The cache lives at archPath\xx\yy\&lt;hex&gt;.gz, where xx and yy are the first two
        /// pairs of hex characters, e.g. "a1b2…" goes to "a1\b2\a1b2….gz". A null archPath skips
        /// the cache entirely.
        /// </summary>
        public static async Task<ModContent> GetContent(Id32 hash, string archPath)
        {
            string curDescFileName = hash.ToHEXString();
            var filePath = curDescFileName.Substring(0, 2) + "\\" + curDescFileName.Substring(2, 2);
            ModContent res = null;
            if (archPath != null && System.IO.File.Exists(archPath + "\\" + filePath + "\\" + curDescFileName + ".gz"))
            {
                try
                {
                    res = ReadContentFromCache(hash, archPath);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error occured during modcontent acquisition");
                }
            }

            // A missing or unreadable cache entry falls through to a download from storage.
            if (res == null)
            {
                var gzippedStreamBytes = await _dowOnlineHttpClient.DownloadBytesFromStorage(hash);
                res = DowOnlineMods.ReadModContentFromGzippedStream(new MemoryStream(gzippedStreamBytes) { Position = 0 });
                if (archPath != null)
                {
                    try
                    {
                        if (!System.IO.Directory.Exists(archPath + "\\" + filePath))
                            System.IO.Directory.CreateDirectory(archPath + "\\" + filePath);

                        // A failed cache write is only logged, and the downloaded content is still
                        // returned.
                        System.IO.File.WriteAllBytes(archPath + "\\" + filePath + "\\" + curDescFileName + ".gz", gzippedStreamBytes);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error occured during modcontent local caching");
                    }
                }
            }

            return res;
        }

        public static async Task<ModContent> ReadContentFromModId(int modId, string archPath)
        {
            var res = await Server.DownloadModDescription(modId);
            // The mod's content hash is recorded in Options before the content itself is fetched.
            Options.AddModContent(modId,new Id32( res.ModContentHash));

            return await GetContent(new Id32( res.ModContentHash), archPath);
        }

        public static ModContent ReadContentFromCache(Id32 modContentHash, string archPath)
        {
            // The first four characters are the same as in GetContent, so this reads the file
            // GetContent writes.
            string curModContentHashString = modContentHash.ToHEXString() + ".gz";
            using (var stream =
                File.OpenRead($"{archPath}\\{curModContentHashString.Substring(0, 2)}\\{curModContentHashString.Substring(2, 2)}\\{curModContentHashString}"))
            {
                return DowOnlineMods.ReadModContentFromGzippedStream(stream, modContentHash);
            }
        }
    }
}
