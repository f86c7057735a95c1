/*
 * Backs a window that lists the maps offered by the server and lets the user install, uninstall,
 * repair or install all of them into the game's map folder. The constructor checks the game
 * directory, finds the local mods, makes sure a storage folder exists, then fetches the server's
 * map list and checks each map's install state before adding it to ModList. The install and
 * uninstall commands run a GUI installer for one row, then verify that map again and write the
 * result back into the same slot of ModList, so bound views show a replaced item. Selecting a row
 * fills the name, description and preview properties. The preview comes from the map's icon, which
 * is downloaded by its content hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Communication;
using Communication.Enums;
using Communication.RESTAPI;
using LantaDor.Annotations;
using LantaDor.Models;
using LantaDor.Mods;
using Serilog;

namespace LantaDor.ViewModels
{
    public class ModManagerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps a configured storage path that still exists. If the path is unset or its folder is
        /// gone, it falls back to a DowOnlineModStorage folder under the given base path and
        /// creates that folder first if needed. This must run before Options.ModStorage is read,
        /// because verification and preview loading both pass it on.
        /// </summary>
        private void EnsureModStorage(string defaultBaseLoc)
        {
            if (Options.ModStorage == null || !Directory.Exists(Options.ModStorage))
            {
                if (!Directory.Exists(defaultBaseLoc + @"\DowOnlineModStorage"))
                {
                    Directory.CreateDirectory(defaultBaseLoc + @"\DowOnlineModStorage");
                }

                Options.ModStorage = defaultBaseLoc + @"\DowOnlineModStorage";
            }
        }

        private List<ModFileModel> installedMods;

        public string CurrentPath { get; private set; }

        private ICommand _installMod;
        public ICommand InstallModCommand => _installMod ?? (_installMod = new CommandButton(InstallMod, null));

        private ICommand _uninstallMod;
        public ICommand UninstallModCommand => _uninstallMod ?? (_uninstallMod = new CommandButton(UninstallMod, null));

        public event PropertyChangedEventHandler PropertyChanged;

        private Visibility windowVisible;

        private BitmapImage _modPreview;
        private string _modDescription;

        public Visibility WindowVisible
        {
            get { return windowVisible; }
            set
            {
                windowVisible = value;
                OnPropertyChanged(nameof(WindowVisible));
            }
        }

        public BitmapImage ModPreview
        {
            get { return _modPreview; }
            set
            {
                _modPreview = value;
                OnPropertyChanged(nameof(ModPreview));
            }
        }

        private string _modName;

        public string ModName
        {
            get { return _modName; }
            set
            {
                _modName = value;
                OnPropertyChanged(nameof(ModName));
            }
        }

        public string ModDescription
        {
            get { return _modDescription; }
            set
            {
                _modDescription = value;
                OnPropertyChanged(nameof(ModDescription));
            }
        }

        /// <summary>
        /// Set true while an install, uninstall or install-all call runs, and set back to false
        /// once the installer step has either finished or failed and been logged.
        /// </summary>
        public bool IsInstallingMod { get; private set; }

        /// <summary>
        /// this contain description about the mods (for the mods that are available)
        /// </summary>
        public ObservableCollection<ModModel> ModList { get; set; } = new ObservableCollection<ModModel>();
        /// <summary>
        /// When the directory is missing, the message is shown and the constructor returns early,
        /// leaving CurrentPath null and ModList empty.
        /// </summary>
        public ModManagerViewModel(string currentPath)
        {
            if (!Directory.Exists(currentPath))
            {
                MessageBox.Show(ResourceService.GetString("NoGameDirectory"));
                return;
            }

            CurrentPath = currentPath;

            try
            {
                installedMods = new ModFinder().FindMods(currentPath);
                EnsureModStorage(currentPath);
                // Task.Run(...).Result blocks the calling thread until the server answers.
                // Failures arrive wrapped in an AggregateException, which is why the first catch
                // checks the inner exception for HttpRequestException.
                var maps = Task.Run(() => Server.GetMods(new ModListRequest { ModType = ModType.Map })).Result;
                // Each map is verified in turn and blocks the same way. The temporary ModModel
                // with null labels is only a carrier for the description and is replaced by the
                // verified row.
                foreach (var map in maps)
                    ModList.Add(Task.Run(() => VerifyModInstallation(new ModModel(map, null, null, false))).Result);
            }
            catch (AggregateException x) when (x.InnerException.GetType() == typeof(HttpRequestException))
            {
                Log.Error(x, "error while initilizing mod manager");
                MessageBox.Show(ResourceService.GetString("CantLoadMods"));
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, "error while initilizing mod manager");
                MessageBox.Show(ResourceService.GetString("CantLoadMods"));
            }
            catch (Exception x)
            {
                
                // Any other error is only logged, with no message box. ModList keeps whatever rows
                // were added before the failure.
                Log.Error(x, "error while initilizing mod manager");
            }
        }

        /// <summary>
        /// The match is case-insensitive, so "Foo_ICON.tga" also counts. A default KeyValuePair has
        /// a null Key, which is how "no icon file" returns null. Otherwise the icon bytes are
        /// fetched by their full-file hash and decoded from TGA, and the caller owns the returned
        /// Bitmap.
        /// </summary>
        public async Task<Bitmap> GetImageFromMap(int modId)
        {
            var modContent = await ModInstaller.ReadContentFromModId(modId,Options.ModStorage);
            var iconFile = modContent.files.FirstOrDefault(f => f.Key.ToLower().EndsWith("_icon.tga"));
            if (iconFile.Key == null)
            {
                return null;
            }

            byte[] hashOfImage = iconFile.Value.fullFileHash;

            //now get image from content server
            var imageBinary = await Server.DownloadFileByHash(new Id32(hashOfImage));
            return TgaDecoder.FromBinary(imageBinary);
        }

        /// <summary>
        /// Reads the mod's content list from storage and checks it against the game's map folder
        /// with VerifySlow. A false result builds a row labelled Install/UnInstall with a false
        /// last argument. A true result builds one labelled Repair/UnInstall with true.
        /// </summary>
        public async Task<ModModel> VerifyModInstallation(ModModel model)
        {
            ModDescription descr = model.ModDescription;
            // TrimEnd prevents a doubled separator: "C:\Game\" and "C:\Game" both become
            // "C:\Game\" followed by MapPath.
            string correctedPath = this.CurrentPath.TrimEnd('\\') + @"\" + Constants.MapPath;
            var content = await ModInstaller.ReadContentFromModId(descr.Id, Options.ModStorage);
            var modInstaller = new ModInstaller(correctedPath,content,Options.ModStorage);
            bool uninstall = await modInstaller.VerifySlow();
            return uninstall == false ? new ModModel(descr, ResourceService.GetString("Install"), ResourceService.GetString("UnInstall"),false) : new ModModel(descr, ResourceService.GetString("Repair"), ResourceService.GetString("UnInstall"),true);
        }

        /// <summary>
        /// The command parameter is the bound row. Its index is taken so the verified replacement
        /// goes back into the same slot. A row that is not in ModList gives -1, and the indexer
        /// then throws before the try block.
        /// </summary>
        private async void InstallMod(object model)
        {
#pragma warning disable 4014
            int index = ModList.IndexOf((ModModel)model);
            ModModel modModel = ModList[index];
            string installPath = CurrentPath.TrimEnd('\\') + @"\" + Constants.MapPath;
            try
            {
                IsInstallingMod = true;
                GuiModInstaller modInstaller = new GuiModInstaller(modModel.ModDescription.Id, installPath);
                modInstaller.blockGUIThread = true;
                modInstaller.showSuccessMsg = false;
                

                await modInstaller.Install();
                installedMods = new ModFinder().FindMods(installPath);
                // The row is rebuilt from the old row's description, so only the labels and flag
                // change.
                ModList[index] = await this.VerifyModInstallation(modModel);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while installing mod");
            }
            IsInstallingMod = false;
#pragma warning restore 4014
        }

        /// <summary>
        /// Unlike InstallMod, verification has its own try block after the flag is cleared. The row
        /// is re-checked even when the uninstall itself failed.
        /// </summary>
        private async void UninstallMod(object model)
        {
#pragma warning disable 4014
            int index = ModList.IndexOf((ModModel)model);
            ModModel modModel = ModList[index];
            string installPath = CurrentPath.TrimEnd('\\') + @"\" + Constants.MapPath;
            try
            {
                IsInstallingMod = true;
                GuiModInstaller modInstaller = new GuiModInstaller(modModel.ModDescription.Id, installPath);
                modInstaller.blockGUIThread = true;
                modInstaller.showSuccessMsg = false;


                await modInstaller.Uninstall();

            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling mod");
            }
            IsInstallingMod = false;
            try
            {
                installedMods = new ModFinder().FindMods(installPath);
                ModList[index] = await this.VerifyModInstallation(modModel);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while verifying mod");
            }

#pragma warning restore 4014
        }

        private ModModel _selectedMod;

        /// <summary>
        /// Selecting a map shows its name, description and preview.
        /// </summary>
        public ModModel SelectedMod
        {
            get { return _selectedMod; }
            set
            {
                // ModPreview is cleared before loading starts, so the previous map's image is not
                // shown next to the new name. ShowPreview is not awaited.
                _selectedMod = value;
                ModName = value?.Name;
                ModDescription = value?.Desc;
                ModPreview = null;
                if (value != null)
                    ShowPreview(value.ModDescription.Id);
            }
        }

        private async void ShowPreview(int modId)
        {
            try
            {
                using (var bitmap = await GetImageFromMap(modId))
                using (var png = new MemoryStream())
                {
                    // If the selection changed while the download ran, the result is dropped, so a
                    // slow earlier load cannot overwrite the current map's preview. A null bitmap
                    // in a using statement is simply not disposed.
                    if (bitmap == null || SelectedMod?.ModDescription.Id != modId)
                        return;
                    // The image is re-encoded as PNG bytes because UIHelper.ToImage takes a byte
                    // array.
                    bitmap.Save(png, ImageFormat.Png);
                    ModPreview = UIHelper.ToImage(png.ToArray());
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "error while loading map preview");
            }
        }

        private ICommand _installAll;
        public ICommand InstallAllCommand => _installAll ?? (_installAll = new CommandButton(InstallAll, null));

        /// <summary>
        /// Installs every map that is not installed yet, then checks each row again.
        /// </summary>
        private async void InstallAll(object _)
        {
            // The ids are copied into a list before installing, so the row replacements made later
            // in this method do not change the set being installed.
            var notInstalled = ModList.Where(m => !m.UninstallActive).Select(m => m.ModDescription.Id).ToList();
            try
            {
                string installPath = CurrentPath.TrimEnd('\\') + @"\" + Constants.MapPath;
                IsInstallingMod = true;
                await new GuiAllMapsInstaller(notInstalled, installPath).Install();
                // Every row is verified again, not just the ones installed here. An exception ends
                // the loop and leaves the remaining rows as they were.
                for (int i = 0; i < ModList.Count; i++)
                    ModList[i] = await VerifyModInstallation(ModList[i]);
            }
            catch (Exception e)
            {
                Log.Error(e, "error while installing all maps");
            }
            IsInstallingMod = false;
        }

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call means raising the event with no subscribers does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
