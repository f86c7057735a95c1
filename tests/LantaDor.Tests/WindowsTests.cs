/*
 * Tests the logic behind the client's windows without showing any of them. Covered are game folder
 * recognition, reading mod module files, language switching, the patch and error-check rows, and a
 * settings toggle. The toggle saves options.txt and changes the console reader's observers.
 * Several tests build folders under TestClient.Root, and the language test resets the language in
 * finally so later text checks are not affected.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Communication;
using Communication.OnlineState;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader;
using LantaDor.Models;
using LantaDor.Mods;
using LantaDor.Services;
using LantaDor.ViewModels;
using Xunit;

namespace LantaDor.Tests
{
    /// <summary>The non-UI steps behind the windows.</summary>
    public class WindowsTests : ClientTest
    {
        [Fact]
        public void GameFoldersAreKnownByTheirFilesAndSearchedByTheirNames()
        {
            // A folder with only the executable and none of the subfolders NewGameFolder adds, so
            // it must not count as a game location.
            var partial = Directory.CreateDirectory(Path.Combine(TestClient.Root, "partial")).FullName;
            File.WriteAllText(partial + @"\Soulstorm.exe", "");

            Assert.True(GameSearcher.IsGameLocation(TestClient.GameFolder));
            Assert.False(GameSearcher.IsGameLocation(partial));
            Assert.False(GameSearcher.IsGameLocation(null));
            // Folder names are judged by name alone: a Soulstorm folder or a Russian games folder
            // may hold the game, while other games or music folders may not.
            Assert.True(GameSearcher.CanContainSS("Dawn of War - Soulstorm"));
            Assert.True(GameSearcher.CanContainSS("Игры"));
            Assert.False(GameSearcher.CanContainSS("Windows Games"));
            Assert.False(GameSearcher.CanContainSS("Music"));
            // An empty executable is not taken for version 1.2, and a missing file gives false
            // rather than an exception.
            Assert.False(GameSearcher.Is12(TestClient.GameFolder + @"\Soulstorm.exe"));
            Assert.False(GameSearcher.Is12(partial + @"\missing.exe"));
        }

        [Fact]
        public void PlayableModsAreReadFromModuleFiles()
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestClient.Root, "modules")).FullName;
            // The DXP2 module's name is expected to come back as the built-in vanilla Soulstorm
            // name.
            File.WriteAllText(Path.Combine(folder, "DXP2.module"), "UIName = $17000\nPlayable = 1\n");
            // Lower-case keys must be read as well as the mixed-case ones above.
            File.WriteAllText(Path.Combine(folder, "mymod.module"), "uiname = My Mod\nplayable = 1\n");
            // A two-letter name is expected to be replaced by the file name, and playable = 0
            // reads as not playable.
            File.WriteAllText(Path.Combine(folder, "short.module"), "uiname = ab\nplayable = 0\n");
            // With no name and a non-numeric playable value, the file name is used and the mod
            // counts as unplayable.
            File.WriteAllText(Path.Combine(folder, "broken.module"), "playable = yes\n");

            // Results are keyed by file name, which comes back in lower case without the .module
            // extension.
            var mods = new ModFinder().FindMods(folder).ToDictionary(m => m.FileName);

            Assert.Equal(ModFileModel.vanillaSoulstorm.UIName, mods["dxp2"].UIName);
            Assert.True(mods["dxp2"].Playable);
            Assert.Equal("My Mod", mods["mymod"].UIName);
            Assert.Equal("short", mods["short"].UIName);
            Assert.False(mods["short"].Playable);
            Assert.Equal("broken", mods["broken"].UIName);
            Assert.False(mods["broken"].Playable);
        }

        [Fact]
        public void TheLanguageSwitchChangesTheTextsThatModelsRead()
        {
            // The model reads its state text each time it is asked, so the same instance shows
            // each language in turn.
            var player = new ClientModel(new Client { name = "Gabriel", inGame = true });
            try
            {
                ResourceService.SetLanguage("Russian");
                Assert.Equal("В игре", player.State);
                Assert.Equal("Установить", ResourceService.GetString("Install"));
                ResourceService.SetLanguage("Spanish");
                Assert.Equal("En partida", player.State);
            }
            finally
            {
                // An empty name returns to the default language, which the English assert below
                // confirms.
                ResourceService.SetLanguage("");
            }
            Assert.Equal("In game", player.State);
            Assert.Null(ResourceService.GetString(null));
        }

        [Fact]
        public async Task ThePatchManagerHasOneRowPerPatchWithTheStateOfTheGameFolder()
        {
            var game = TestClient.NewGameFolder("patches");

            var before = await PatchManagerViewModel.Create(game);
            await new ModInstaller(game, await ModInstaller.ReadContentFromModId(
                (await Server.DownloadModDescription(Constants.CameraModIdentifier)).Id, Options.ModStorage), Options.ModStorage).Install();
            var after = await PatchManagerViewModel.Create(game);

            // Only the first row, the improved camera, moves from Pending to Done, and its action
            // changes from Install to UnInstall.
            Assert.Equal(new[] { "Pending", "Pending", "Failed" }, before.Rows.Select(r => r.Status));
            Assert.Equal(ResourceService.GetString("ImprovedCamera"), before.Rows[0].Name);
            Assert.Equal(ResourceService.GetString("Install"), before.Rows[0].FixName);
            Assert.Equal(new[] { "Done", "Pending", "Failed" }, after.Rows.Select(r => r.Status));
            Assert.Equal(ResourceService.GetString("UnInstall"), after.Rows[0].FixName);
        }

        [Fact]
        public async Task TheErrorCheckFindsTheGameStoppedAndPatch12Missing()
        {
            var viewModel = new ErrorFixViewModel();
            // InitAsync returns a progress object at once, and the test polls its Done flag.
            var progress = viewModel.InitAsync();

            Assert.True(await TestClient.WaitFor(() => progress.Done));
            Assert.Equal(new[] { "Done", "Pending" }, viewModel.Rows.Select(r => r.Status));
            // A row that is already Done offers no fix action.
            Assert.Null(viewModel.Rows[0].FixName);
            Assert.Equal(1f, progress.Progress);
        }

        [Fact]
        public void ASettingIsSavedAndSwitchesItsObserver()
        {
            var settings = new SettingsViewModel(TestClient.Get<HookService>());
            // The console reader keeps its observers in a private field, read here by reflection
            // to check the subscription.
            var observers = (System.Collections.IList)typeof(SoulstormConsoleReaderService)
                .GetField("_observers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SoulstormConsoleReaderService.Instance);

            // Each change is expected to be written to options.txt straight away and to remove or
            // add the game expander as an observer.
            settings.ExpandGameOnLoad = false;
            Assert.Contains("expandgameonload=False", File.ReadAllText(Config.garnoTecFolder + "options.txt"));
            Assert.DoesNotContain(SoulstormGameExpander.Instance, observers.Cast<object>());

            settings.ExpandGameOnLoad = true;
            Assert.Contains("expandgameonload=True", File.ReadAllText(Config.garnoTecFolder + "options.txt"));
            Assert.Contains(SoulstormGameExpander.Instance, observers.Cast<object>());
        }
    }
}
