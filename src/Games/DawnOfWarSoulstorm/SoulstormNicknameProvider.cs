/*
 * Finds the local player's nickname and caches it until something assigns a new one. The first
 * read searches the profiles of the running Soulstorm, then the default install, then each
 * installed game. In each folder it picks the profile whose name.dat or testStats.Lua was written
 * most recently. Each game folder is also searched under the user's VirtualStore copy.
 */
using System;
using Serilog;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
    public class SoulstormNicknameProvider
    {
        /// <summary>
        /// Windows redirects writes from non-elevated processes under protected folders to this
        /// per-user folder, so profiles may live here instead of in the game folder.
        /// </summary>
        private static readonly string s_virtualStore = $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\VirtualStore";

        private readonly ProcessQueryCacheService _processQueryCacheService = ProcessQueryCacheService.Instance;
        private readonly SoulstormProcessCacheStorageService _soulstormProcessCacheStorageService = SoulstormProcessCacheStorageService.Instance;

        private string _latestPlayerName;

        public string LatestPlayerName
        {
            // A null search result is not cached, so every read repeats the full search until a
            // name is found or assigned.
            get => _latestPlayerName ??= GetLastKnownNickname();
            set => _latestPlayerName = value;
        }

        /// <summary>
        /// Returns the cached value, possibly null, without starting a search.
        /// </summary>
        public string PeekLatestPlayerName()
        {
            return _latestPlayerName;
        }

        private string GetLastKnownNickname()
        {
            var res = LatestPlayerNameFromRunningSS();
            // Search order is the running game, then DefaultSS, then InstalledGames in enumeration
            // order. The loop stops once res is set.
            if (res is null && Options.DefaultSS != null)
                res = LatestPlayerNameFromGamePath(Options.DefaultSS);
            foreach (var installedGame in Options.InstalledGames)
            {
                if (res != null)
                    break;
                res = LatestPlayerNameFromGamePath(installedGame.Key);
            }

            return res;
        }

        private string LatestPlayerNameFromGamePath(string path)
        {
            // Substring(2) drops the drive letter and colon. For example, C:\Games\DoW becomes the
            // VirtualStore folder plus \Games\DoW. A path shorter than two characters throws.
            return ScanFolderForNickname(path) ?? ScanFolderForNickname($"{s_virtualStore}{path.Substring(2)}");
        }

        private string LatestPlayerNameFromRunningSS()
        {
            try
            {
                var ssProcesses = _processQueryCacheService.GetProcesses("Soulstorm", 3000);
                var firstProcess = true;
                foreach (var ssProcess in ssProcesses)
                {
                    string filename;
                    // Only the first process goes through the shared cache. Later ones read
                    // MainModule directly, and any exception ends the whole search through the
                    // catch.
                    if (firstProcess)
                    {
                        firstProcess = false;
                        _soulstormProcessCacheStorageService.EnsureProcessCache(ssProcess);
                        filename = _soulstormProcessCacheStorageService.MainModuleFileName;
                    }
                    else
                    {
                        filename = ssProcess.MainModule.FileName;
                    }

                    // Strips the executable name to get its folder. A path without a backslash
                    // gives -1, which makes Substring throw into the catch.
                    var spos = filename.LastIndexOf("\\");
                    filename = filename.Substring(0, spos);
                    var latestName = LatestPlayerNameFromGamePath(filename);
                    if (latestName != null)
                        return latestName;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while getting latest player name from running ss");
            }

            return null;
        }

        /// <summary>
        /// Returns the name.dat text of the profile with the newest write time, using the later of
        /// its two files' times. A profile missing either file is skipped. For example, profiles
        /// whose latest writes are at ticks 100 and 200 yield the second; on equal times the first
        /// one found wins.
        /// </summary>
        private string ScanFolderForNickname(string path)
        {
            if (!System.IO.Directory.Exists($"{path}\\Profiles\\"))
                return null;
            string name = null;
            var latestEdit = 0L;
            foreach (var dirPath in System.IO.Directory.GetDirectories($@"{path}\Profiles\"))
            {
                try
                {
                    if (!System.IO.File.Exists(dirPath + "\\testStats.Lua") || !System.IO.File.Exists(dirPath + "\\name.dat"))
                        continue;
                    var statsWriteTime = System.IO.File.GetLastWriteTime(dirPath + "\\testStats.Lua");
                    var nameWriteTime = System.IO.File.GetLastWriteTime(dirPath + "\\name.dat");
                    var latestWrite = statsWriteTime.Ticks > nameWriteTime.Ticks ? statsWriteTime : nameWriteTime;
                    if (latestWrite.Ticks <= latestEdit)
                        continue;
                    latestEdit = latestWrite.Ticks;
                    name = System.IO.File.ReadAllText(dirPath + "\\name.dat");
                }
                catch (Exception e)
                {
                    // A profile that fails to read is logged and skipped, and the best name so far
                    // is kept.
                    Log.Error(e, "Error while getting nickname from soulstorm");
                }
            }

            return name;
        }
    }
}
