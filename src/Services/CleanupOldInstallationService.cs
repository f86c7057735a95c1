using System;
using Serilog;

namespace LantaDor.Services
{
    class CleanupOldInstallationService
    {
        /// <summary>
        /// Shortcuts on the desktop and in the common Start menu are always removed.
        /// </summary>
        public void CleanUp()
        {

            // This is the desktop folder.
            var userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            DeleteFileAndLogInfo(userAppDataPath + "\\DowOnline.LNK");

            var allAppsDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + "\\Programs\\DowOnline";
            DeleteFileAndLogInfo(allAppsDataPath + "\\DowOnline.LNK");

            // When the current directory is dowOnlineFolder itself, file cleanup is skipped and
            // only the shortcuts are removed.
            if (System.IO.Path.TrimEndingDirectorySeparator(Config.dowOnlineFolder).Equals(Environment.CurrentDirectory,StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            foreach (var file in s_filesToCheck)
            {
                // The name is appended with no separator, so dowOnlineFolder must end with one.
                // Only files created before the cutoff are deleted; newer copies stay.
                if (System.IO.File.Exists(Config.dowOnlineFolder + file) && System.IO.File.GetCreationTime(Config.dowOnlineFolder + file) < s_innoSetupUpdateDate)
                {
                    System.IO.File.Delete(Config.dowOnlineFolder + file);
                    Log.Information($"{Config.dowOnlineFolder + file} OldInstallation file deleted");
                }
            }

        }

        private void DeleteFileAndLogInfo(string fullPathToFile)
        { 
            if (System.IO.File.Exists(fullPathToFile))
            {
                System.IO.File.Delete(fullPathToFile);
                Log.Information($"{fullPathToFile} OldInstallation .lnk is deleted");
            }
        }

        /// <summary>
        /// File names relative to dowOnlineFolder that are treated as leftovers of an old
        /// installation.
        /// </summary>
        private static readonly string[] s_filesToCheck = new string[]
        {
            "DowOnline.exe",
            "Communication.dll",
            "DowOnline.Mods.dll",
            "Newtonsoft.Json.dll",
            "PresentationFramework.Aero.dll",
            "DowOnline.Hook.dll",
            "DowOnline.Api.Server.dll",
            "DowOnline.Api.VLANServer.dll",
            "Serilog.dll",
            "Serilog.Sinks.Console.dll",
            "Serilog.Sinks.File.dll",
            "Serilog.Sinks.PeriodicBatching.dll",
            "Serilog.Sinks.Udp.dll",
            "csvorbis.dll",
            "csogg.dll",
        };

        /// <summary>
        /// Files created before this moment count as old-installation files.
        /// </summary>
        private static readonly DateTime s_innoSetupUpdateDate = new System.DateTime(2021, 07, 19, 0, 0, 0);
    }
}
