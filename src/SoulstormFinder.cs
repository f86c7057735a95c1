/*
 * Gathers Soulstorm install folders into the view model's list and picks the current one. Saved
 * installs and the registry entry are handled on the UI thread through DispatchService. A
 * GameSearcher scan then runs on the calling thread, and its results are added on the UI thread.
 * The shared foundPath flag stops later paths from replacing a path already chosen.
 */
using DowOnline.HookContent;
using LantaDor.ViewModels;
using Serilog;
using System;
using System.Linq;
using System.Windows;

namespace LantaDor
{
    public class SoulstormFinder
    {
        private readonly MainViewModel guiWrapper;
        private bool foundPath = false;

        public SoulstormFinder(MainViewModel mainViewModel)
        {
            guiWrapper = mainViewModel;
        }

        public void GetSoulstormDirectories()
        {
            try
            {
                DispatchService.Invoke(() =>
                {
                    foreach (var gameOption in Options.InstalledGames)
                    {
                        FoundSoulstorm(gameOption.Key);
                        if (Options.DefaultSS == gameOption.Key)
                        {
                            // Runs after FoundSoulstorm, so the saved default overrides whatever
                            // that call chose, and it locks the choice.
                            guiWrapper.CurrentPath = gameOption.Key;
                            foundPath = true;
                        }
                    }

                    string registryPath = GameSearcher.FromRegistry();
                    if (registryPath != null)
                        FoundSoulstorm(registryPath);
                });

                GameSearcher searcher = new GameSearcher();
                searcher.Find();
                DispatchService.Invoke(() =>
                {
                    foreach (string location in searcher.foundLocations)
                        FoundSoulstorm(location);
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while searching for soulstomr directories");
                MessageBox.Show(ResourceService.GetString("ErrorWhileFindingSoulstormDirectories"));
            }
        }

        /// <summary>
        /// Lowercasing before the duplicate check makes case variants count once. A new path is
        /// saved to Options and marked as Steam when it contains the Steam folder name. A path
        /// whose soulstorm.exe passes GameSearcher.Is12 becomes current and locks the choice. A
        /// Steam path becomes current without locking, so a later match can still replace it.
        /// </summary>
        private void FoundSoulstorm(string path)
        {
            path = path.ToLower();
            if (guiWrapper.SoulstormPathes.Contains(path))
                return;
            guiWrapper.SoulstormPathes.Add(path);
            if (!Options.InstalledGames.Any(x => x.Key == path))
                Options.SetInstallLocation(path, path.Contains(@"steamapps\common\dawn of war soulstorm"));
            if (!foundPath)
            {
                if (GameSearcher.Is12(path + "\\soulstorm.exe"))
                {
                    foundPath = true;
                    guiWrapper.CurrentPath = path;
                }
                else if (path.Contains(@"steamapps\common\dawn of war soulstorm"))
                    guiWrapper.CurrentPath = path;
            }
        }
    }
}
