/*
 * Wraps ModInstaller with message boxes and a progress window for one mod. The mod is identified
 * by a numeric id or by a string identifier that the server resolves to an id on first use. Every
 * public operation first calls EnsureModInfo, which caches the mod description and the
 * ModInstaller in fields for later calls; Install clears the installer first. Install and
 * Uninstall log failures and show them to the user rather than rethrowing, while the verify
 * methods return the underlying installer's results directly.
 */
using Communication;
using LantaDor.Models;
using LantaDor.Mods;
using LantaDor.Views;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LantaDor
{
    class GuiModInstaller : IModInstaller
    {
        string modInstallPath;

        /// <summary>
        /// Null until resolved. It is set by the id constructor, or by GetModId from
        /// _modIdentifier.
        /// </summary>
        int? _modId;
        readonly string _modIdentifier;
        ModDescription modDescr;
        public bool showSuccessMsg = true;
        /// <summary>
        /// Chooses ShowDialog (true) or Show (false) for the progress window. It must be set before
        /// Install or Uninstall.
        /// </summary>
        public bool blockGUIThread = true;

        private ModInstaller installer;

        public GuiModInstaller(int id, string currentPath)
        {
            modInstallPath = currentPath;
            this._modId = id;
        }

        public GuiModInstaller(string identifier, string currentPath)
        {
            modInstallPath = currentPath;
            _modIdentifier = identifier;
        }

        public async Task Install()
        {
            try
            {
                // A ModInstaller's pipeline runs once, so each install builds a fresh one.
                installer = null;
                await EnsureModInfo();
                // If EnsureModInfo failed, installer or modDescr can be null here. The resulting
                // exception is caught by the outer handler, which shows the crash message.
                var spaceResult = installer.CheckFreeSpace(modDescr.PackedSize, modDescr.UnpackedSize);
                if (spaceResult != null)
                {
                    ShowMessageBox(ResourceService.GetString("NoSpace") + "\n" + spaceResult);
                    throw new DiskOutOfMemoryException(spaceResult);
                }
                using (ProgressBarWindow progressBarWindow = new ProgressBarWindow(ResourceService.GetString("ModInstalling"), installer.Progress))
                {
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        // The install is started before the window opens, so a modal ShowDialog,
                        // which blocks until the window closes, does not hold it back. With Show,
                        // the call returns at once and the await below does the waiting.
                        var installTask = installer.Install();
                        ShowProgressBar(progressBarWindow);
                        await installTask;


                        var installedString = ResourceService.GetString("Installed");

                        if (showSuccessMsg)
                        {
                            // Elapsed uses the default TimeSpan format, for example
                            // 00:01:23.4567890.
                            ShowMessageBox(string.Format("{0} {1} \n{2}", modDescr.ModName ?? "Mod", installedString, sw.Elapsed));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error while installing mod");
                        ShowMessageBox(ResourceService.GetString("ModDownloadUnknownError"));
                        // After the inner message, rethrowing makes the outer catch log again and
                        // show its own message. Install then completes normally.
                        throw;
                    }
                }

            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing mod");
                ShowMessageBox(ResourceService.GetString("CrashOnModInstallation"));
                return;
            }

        }

        void ShowProgressBar(ProgressBarWindow window)
        {
            if (blockGUIThread)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }

        }

        public async Task Uninstall()
        {
            await EnsureModInfo();
            try
            {
                var sw = Stopwatch.StartNew();
                // Uninstall returns a progress object rather than a task. The loop below polls its
                // Done flag, yielding between checks so the window stays responsive.
                var uninstallProgress = installer.Uninstall();
                using (ProgressBarWindow prog = new ProgressBarWindow(ResourceService.GetString("ModUninstalling"), uninstallProgress))
                {
                    ShowProgressBar(prog);
                    while (!uninstallProgress.Done)
                    {
                        await Task.Delay(1);
                    }
                    if (showSuccessMsg)
                    {
                        // The custom format drops fractions, so 125 seconds prints as 00:02:05.
                        ShowMessageBox((modDescr.ModName ?? "Mod") + " " + ResourceService.GetString("Uninstalled") + " \n" + sw.Elapsed.ToString("hh\\:mm\\:ss"));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling mod");
                ShowMessageBox(ResourceService.GetString("UnableToDeleteMod"));
            }
        }

        /// <summary>
        /// Lazily fills modDescr once, and installer whenever it is null. On failure it only logs
        /// and shows a message, so installer may still be null for the caller.
        /// </summary>
        async Task EnsureModInfo()
        {
            // GetModId runs outside the try, so a failed identifier lookup propagates to the
            // caller.
            int modId = await GetModId();

            try
            {
                EnsureModStorage(modInstallPath);

                if (modDescr == null)
                {
                    modDescr = await Server.DownloadModDescription(modId);
                }
                if (this.installer == null)
                {
                    try
                    {
                        // Content stored for this id under ModStorage is tried first. On any
                        // failure, the content listed in Options.modContents for the id is used
                        // instead.
                        this.installer = new ModInstaller(modInstallPath, await ModInstaller.ReadContentFromModId(modId, Options.ModStorage), Options.ModStorage);
                    }
                    catch
                    {
                        this.installer = new ModInstaller(modInstallPath, await ModInstaller.GetContent(Options.modContents[modId], Options.ModStorage), Options.ModStorage);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while checking mod");
                ShowMessageBox(ResourceService.GetString("PatchDownloadServerError"));
            }
        }

        /// <summary>
        /// Keeps Options.ModStorage if it names an existing folder. Otherwise it creates
        /// DowOnlineModStorage under the given base folder if needed and stores that path in
        /// Options.ModStorage, so later calls reuse it.
        /// </summary>
        public void EnsureModStorage(string defaultBaseLoc)
        {
            if (Options.ModStorage == null || !Directory.Exists(Options.ModStorage))
            {
                if (!Directory.Exists(defaultBaseLoc + "\\DowOnlineModStorage"))
                {
                    Directory.CreateDirectory(defaultBaseLoc + "\\DowOnlineModStorage");
                }
                Options.ModStorage = defaultBaseLoc + "\\DowOnlineModStorage";
            }
        }

        void ShowMessageBox(string text)
        {
            System.Windows.MessageBox.Show(text, "Dowonline", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// Each verify method ensures the info is loaded and then forwards the call. If
        /// EnsureModInfo left installer null, the call throws to the caller.
        /// </summary>
        public async Task<bool> VerifyFast()
        {
            await EnsureModInfo();
            return await this.installer.VerifyFast();
        }

        public async Task<bool> VerifySlow()
        {
            await EnsureModInfo();
            return await this.installer.VerifySlow();
        }

        public async Task<int> VerifyFastCount()
        {
            await EnsureModInfo();
            return await this.installer.VerifyFastCount();
        }
        public async Task<int> VerifySlowCount()
        {
            await EnsureModInfo();
            return await this.installer.VerifySlowCount();
        }
        /// <summary>
        /// Resolves the id once. If the identifier lookup returns Id 42, every later call returns
        /// 42 without another server request.
        /// </summary>
        private async Task<int> GetModId()
        {
            if (this._modId == null)
            {
                ModDescription descr = await Server.DownloadModDescription(_modIdentifier);
                this._modId = descr.Id;
            }
            return this._modId.Value;
        }

    }
}
