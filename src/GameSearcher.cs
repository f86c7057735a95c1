/*
 * Locates game installations and the files the rest of the program reads from them. Find walks all
 * ready drives depth-first with a stack, descends only into folders whose names pass CanContainSS,
 * and records each folder that IsGameLocation accepts; Operation, completed and totalCount feed
 * the IProgressTask view while it runs. The static helpers first resolve the game folder from a
 * running process through the shared process query and process cache services, then fall back to
 * Options.DefaultSS. From that folder they pick the newest profile stats file, the locale ucs file
 * or the newest warnings log. Is12 compares a file's SHA-256 digest with a fixed set.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Communication;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Models;

namespace LantaDor
{
    public class GameSearcher : IProgressTask
    {
        private static readonly SoulstormProcessCacheStorageService s_soulstormProcessCacheStorageService = SoulstormProcessCacheStorageService.Instance;
        private static readonly ProcessQueryCacheService s_processQueryCacheService = ProcessQueryCacheService.Instance;
        public string Operation { get; private set; } = "";
        int completed;
        int totalCount;
        public List<string> foundLocations;

        /// <summary>
        /// Divides folders popped by folders queued. totalCount grows as subfolders are pushed, so
        /// the fraction can fall during a scan. For example, with 2 drives queued, the first pop
        /// followed by 3 pushed subfolders gives 1/5 = 0.2. With no ready drives it reads 0 until
        /// Done is set and 1 after.
        /// </summary>
        public float Progress => totalCount == 0 ? (Done ? 1 : 0) : completed / (float)totalCount;
        public string Name => "Поиск игры";
        public bool Done
        {
            get;
            private set;
        }

        public void Find()
        {
            // The state is reset so Find can run again. foundLocations is replaced rather than
            // cleared, so a list handed out earlier keeps its old contents.
            Done = false;
            totalCount = 0;
            completed = 0;
            foundLocations = new List<string>();
            // Each subfolder path is pushed at most once per run.
            HashSet<String> checkedDirs = new HashSet<string>();
            Stack<String> dirsToCheck = new Stack<string>();


            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady)
                {
                    // Each ready drive root counts as one unit of work before any subfolder is
                    // seen.
                    totalCount++;
                    dirsToCheck.Push(drive.RootDirectory.FullName);
                }
            }
            while (dirsToCheck.Count > 0)
            {
                try
                {
                    // completed is counted before the folder is read, so a folder whose listing
                    // throws, for example on access denied, still counts as done, and the loop
                    // moves on to the next one.
                    completed++;
                    Operation = dirsToCheck.Pop();
                    if (IsGameLocation(Operation))
                    {
                        foundLocations.Add(Operation);
                    }
                    foreach (var item in Directory.GetDirectories(Operation))
                    {
                        // The last backslash-separated segment is the folder's own name. A folder
                        // the filter rejects is not pushed, so its whole subtree is skipped.
                        var pathSegments = item.Split('\\');
                        if (CanContainSS(pathSegments[pathSegments.Length - 1]))
                        {
                            if (!checkedDirs.Contains(item))
                            {
                                checkedDirs.Add(item);
                                dirsToCheck.Push(item);
                                totalCount++;
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error while starting the game");
                }

            }
            Done = true;
        }

        /// <summary>
        /// Returns true only when the file exists and its Base64-encoded SHA-256 is in the fixed
        /// set. A null path, a missing file or a read error gives false, and the error is logged.
        /// </summary>
        public static bool Is12(string path)
        {
            if (path == null)
            {
                return false;
            }

            try
            {
                if (File.Exists(path))
                {
                    HashSet<string> controlKeys = new HashSet<string>(new[] {
                        "4FSAt/DCAPs+umm0ovQsS7fTDPqf1lAR8TaEs0Aa1TA=",
                        "nY9XJR28EBmLu43jN99C5820tbd+O9jB8HdrSu50Gy0="
                    });
                    // The file is opened read-only with FileShare.Read and an 81920-byte buffer,
                    // and the stream is hashed in full.
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920))
                    {
                        string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(stream));
                        return controlKeys.Contains(hash);
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while checking if game directory is 1.2");
                return false;
            }
        }
        /// <summary>
        /// The process-derived folder is tried first. If it yields null (no process, no Profiles
        /// folder, no stats file), the default folder is searched with the same rules.
        /// processScanDelay is passed through to the process query cache.
        /// </summary>
        public static LastFileOperationModel GetLastestTestStatsLua(int processScanDelay = 10000)
        {
            return GetLastestTestStatsLua(GamePathFromGameProcess(processScanDelay)) ?? GetLastestTestStatsLua(Options.DefaultSS);
        }

        /// <summary>
        /// Same fallback as above: the locale file under the process folder, else under
        /// Options.DefaultSS, else null.
        /// </summary>
        public static string GetEngineUcs(int processScanDelay)
        {
            return GetEngineUcs(GamePathFromGameProcess(processScanDelay)) ?? GetEngineUcs(Options.DefaultSS);
        }

        /// <summary>
        /// Collects warnings.log from the running process's folder and from the default folder and
        /// returns the path with the newest write time among them.
        /// </summary>
        public static string GetWarningsLog(int processScanDelay)
        {
            List<LastFileOperationModel> list = new List<LastFileOperationModel>();
            // The process's working directory is preferred, and the executable's folder is used
            // only when it is null. Each lookup queries the process list with the same delay.
            var workingPath = WorkingDirectoryFromGameProcess(processScanDelay) ?? GamePathFromGameProcess(processScanDelay);
            if (!string.IsNullOrWhiteSpace(workingPath))
            {
                list.Add(GetFileDate(workingPath + @"\warnings.log"));
            }
            if (Options.DefaultSS != null)
            {
                list.Add(GetFileDate(Options.DefaultSS + @"\warnings.log"));
            }
            // Entries are null only when GetFileDate threw. A missing file still gets an entry,
            // because File.GetLastWriteTime returns a fixed early date for it, so it loses to any
            // existing file.
            list = list.Where(x => x != null).ToList();
            if (list.Count > 0)
            {
                // Picks the entry with the largest tick count. On a tie the earlier entry wins, so
                // the process folder wins over the default one. For example, a process log written
                // at 10:05 beats a default log written at 09:00.
                return list.First(r => r.OperationDate.Ticks == list.Max(x => x.OperationDate.Ticks)).Path;
            }
            return null;
        }


        /// <summary>
        /// Pairs a path with its last write time. Any exception, such as one from an invalid path,
        /// gives null instead.
        /// </summary>
        static LastFileOperationModel GetFileDate(string path)
        {
            try
            {
                var date = File.GetLastWriteTime(path);
                return new LastFileOperationModel
                {
                    OperationDate = date,
                    Path = path
                };
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Builds Engine\Locale\English\Engine.ucs under the given folder and returns it only if
        /// that file exists. A null folder gives null.
        /// </summary>
        static string GetEngineUcs(string path)
        {
            if (path == null)
            {
                return null;
            }
            var result = Path.Combine(path, "Engine", "Locale", "English", "Engine.ucs");
            if (!File.Exists(result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Keeps the newest testStats.Lua across the Profiles subfolders. The 1950-01-01 start
        /// value is a sentinel that any real write time replaces. A subfolder without the file
        /// reports a date earlier than 1950, so it never wins. If the sentinel survives, the result
        /// is null.
        /// </summary>
        static LastFileOperationModel GetLastestTestStatsLua(string path)
        {
            LastFileOperationModel result = null;
            if (!Directory.Exists(path + @"\Profiles\"))
            {
                return null;
            }
            result = new LastFileOperationModel()
            {
                OperationDate = new DateTime(1950, 1, 1)
            };

            foreach (var item in Directory.GetDirectories(path + @"\Profiles\"))
            {
                try
                {
                    var date = File.GetLastWriteTime(Path.Combine(item, "testStats.Lua"));
                    if (date > result.OperationDate)
                    {
                        result.OperationDate = date;
                        result.Path = item + @"\testStats.Lua";
                    }
                }
                catch
                {
                }
            }
            if (result.OperationDate == new DateTime(1950, 1, 1))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Takes the first matching process, has the cache service load it, and cuts its main
        /// module path at the last backslash. For example, D:\Games\Game\app.exe becomes
        /// D:\Games\Game. Any exception is logged and gives null.
        /// </summary>
        static string GamePathFromGameProcess(int processScanDelay)
        {
            try
            {
                var process = s_processQueryCacheService.GetProcesses("Soulstorm", processScanDelay).FirstOrDefault();
                if (process != null)
                {
                    s_soulstormProcessCacheStorageService.EnsureProcessCache(process);
                    var result = s_soulstormProcessCacheStorageService.MainModuleFileName;
                    var last = result.LastIndexOf(@"\");
                    return result.Substring(0, last);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while finding game path from process");
            }
            return null;
        }

        static string WorkingDirectoryFromGameProcess(int processScanDelay)
        {
            try
            {
                var process = s_processQueryCacheService.GetProcesses("Soulstorm", processScanDelay).FirstOrDefault();
                // The null-conditional chain gives null when there is no process or start info.
                // Trailing backslashes are trimmed so callers can append "\warnings.log".
                return process?.StartInfo?.WorkingDirectory?.TrimEnd('\\');
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while finding game path from process");
            }
            return null;
        }
        /// <summary>
        /// Reads the install location from the 32-bit registry view under HKLM and strips trailing
        /// backslashes to match the "path + \file" joins used elsewhere. A missing value or any
        /// exception, including a failed cast, gives null.
        /// </summary>
        public static string FromRegistry()
        {
            try
            {
                var result = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\thq\\dawn of war - soulstorm", "installlocation", null);
                if (result == null)
                {
                    return null;
                }
                while (result.EndsWith(@"\"))
                {
                    result = result.Substring(0, result.Length - 1);
                }
                return result;

            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// A folder counts as an install only when the executable and the DXP2, W40K and Engine
        /// subfolders all exist. A null path gives false.
        /// </summary>
        public static bool IsGameLocation(string path)
        {
            if (path == null)
            {
                return false;
            }
            return File.Exists(path + @"\Soulstorm.exe") &&
                Directory.Exists(path + @"\DXP2") &&
                Directory.Exists(path + @"\W40K") &&
                Directory.Exists(path + @"\Engine");
        }

        /// <summary>
        /// Name filter for the drive walk, compared in lower case. Any name containing "windows" is
        /// rejected first, even if it also matches a keyword. Otherwise the name is accepted if it
        /// contains any listed Latin or Cyrillic substring. The matching is loose: "Program Files"
        /// passes through "program", and any name containing "40" passes.
        /// </summary>
        public static bool CanContainSS(string directory)
        {
            if (directory == null)
            {
                return false;
            }
            var name = directory.ToLower();
            if (name.Contains("windows"))
            {
                return false;
            }
            return name.Contains("ss") ||
                name.Contains("сс") ||
                name.Contains("steam") ||
                name.Contains("game") ||
                name.Contains("игр") ||
                name.Contains("thq") ||
                name.Contains("buka") ||
                name.Contains("бука") ||
                name.Contains("program") ||
                name.Contains("прог") ||
                name.Contains("steam") ||
                name.Contains("common") ||
                name.Contains("dawn") ||
                name.Contains("dow") ||
                name.Contains("дов") ||
                name.Contains("warham") ||
                name.Contains("wah") ||
                name.Contains("вар") ||
                name.Contains("вах") ||
                name.Contains("соул") ||
                name.Contains("40") ||
                name.Contains("soul") ||
                name.Contains("library") ||
                name.Contains("play");
        }
    }
}
