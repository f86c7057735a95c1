/*
 * Installs a list of maps one after another behind a single progress window. Install starts the
 * download-and-install loop on a thread-pool task and then shows the window, modally when
 * blockGuiThread is true. The loop and the window share only the ProgressTaskModel, whose Done
 * flag the finally block sets whether the loop completes or throws. Each map gets its own
 * ModInstaller and a free-space check before it installs.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LantaDor.Views;
using LantaDor.Models;
using LantaDor.Mods;
using Serilog;
using System.Threading.Tasks;

namespace LantaDor
{
    class GuiAllMapsInstaller
    {
        private readonly string _mapInstallPath;

        private readonly List<int> _modIdsToInstall;

        /// <summary>
        /// Chooses ShowDialog (true) or Show (false) in ShowProgressBar. It must be set before
        /// Install is called.
        /// </summary>
        public bool blockGuiThread = true;

        public GuiAllMapsInstaller(List<int> modIdsToInstall, string installPath)
        {
            _mapInstallPath = installPath;
            _modIdsToInstall = modIdsToInstall;
            if (modIdsToInstall.Count < 0)
            {
                throw new ArgumentException("List with map id's shouldn't be empty");
            }
        }

        public async Task Install()
        {
            var progressDownloadMap = new ProgressTaskModel(0, "", "", false);

            ProgressBarWindow progress = new ProgressBarWindow(ResourceService.GetString("MapInstalling"), progressDownloadMap);

            // Runs on the thread pool so that ShowProgressBar below can open the window while the
            // maps install.
            Task.Run(async () =>
            {
                try
                {
                    int currentMapProgress = 0;

                    foreach (var modId in _modIdsToInstall)
                    {
                        var mapDescription = await Server.DownloadModDescription(modId);
                        var installer = new ModInstaller(_mapInstallPath, await ModInstaller.ReadContentFromModId(modId, Options.ModStorage), Options.ModStorage);
                        // Free space is checked against the packed and unpacked sizes. A non-null
                        // result describes the shortfall; it is shown and then thrown, which stops
                        // the remaining maps.
                        var spaceResult = installer.CheckFreeSpace(mapDescription.PackedSize, mapDescription.UnpackedSize);
                        if (spaceResult != null)
                        {
                            ShowMessageBox(ResourceService.GetString("NoSpace") + "\n" + spaceResult);
                            throw new DiskOutOfMemoryException(spaceResult);
                        }

                        await installer.Install();

                        progressDownloadMap.Operation = ResourceService.GetString("DownloadingMap") + " " + mapDescription.ModName;
                        // Progress is updated after a map installs but computed from the count
                        // before it. With 4 maps it reads 0 after the first and 0.75 after the
                        // fourth, and Done marks the end.
                        progressDownloadMap.Progress = currentMapProgress / (float)_modIdsToInstall.Count;

                        currentMapProgress += 1;
                    }
                }

                catch (Exception e)
                {
                    Log.Error(e, "Error while installing map");
                    ShowMessageBox(ResourceService.GetString("ModDownloadUnknownError"));
                    throw;
                }
                finally
                {
                    progressDownloadMap.Done = true;
                }
            });

            ShowProgressBar(progress);

        }
        void ShowProgressBar(ProgressBarWindow window)
        {
            if (blockGuiThread)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }

        }

        void ShowMessageBox(string text)
        {
            // The box needs no owner window, which lets the background loop call it.
            System.Windows.MessageBox.Show(text, "Dowonline", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        }
    }
}
