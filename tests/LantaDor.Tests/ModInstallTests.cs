/*
 * Checks ModInstaller against the server at TestClient.StandIn, mostly with the mod HillsMapId.
 * Each test makes fresh install and storage folders, reads the mod's content list, installs it,
 * and checks the files by hash and with VerifyFast, VerifySlow and their counts. The storage
 * folder keeps the cached content list and the gzipped file archives, so a second install from the
 * same storage needs no download. The server's StorageFilesServed counter shows what goes over the
 * wire, and its StorageErrors and StorageCuts settings force failures. Further tests cover
 * escaping paths, extra files, uninstall, free space and the lobby updater's default maps.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Communication;
using LantaDor.Mods;
using Xunit;

namespace LantaDor.Tests
{
    public class ModInstallTests : ClientTest
    {
        /// <summary>
        /// Ids of mods in the server's data; the RuFontId test relies on that mod's files lying
        /// under Engine\Locale\Russian.
        /// </summary>
        private const int HillsMapId = 2;
        private const int RuFontId = 13;

        /// <summary>
        /// A new GUID suffix in the 32-digit "N" form gives each call an empty folder of its own,
        /// so no test sees another test's installs or cache.
        /// </summary>
        private static string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(TestClient.Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The same storage folder serves both to read the content list and as the installer's
        /// cache.
        /// </summary>
        private static async Task<ModInstaller> Installer(int modId, string folder, string storage)
            => new ModInstaller(folder, await ModInstaller.ReadContentFromModId(modId, storage), storage);

        /// <summary>The archive cache path, joined as the client joins it.</summary>
        private static string Archive(string storage, byte[] hash)
        {
            // For example, a hash whose hex starts 3fa2 gives storage\3f\a2\3fa2….gz: the first
            // two pairs of hex digits become two folder levels.
            var hex = new Id32(hash).ToHEXString();
            return storage + "\\" + hex.Substring(0, 2) + "\\" + hex.Substring(2, 2) + "\\" + hex + ".gz";
        }

        [Fact]
        public async Task InstallPutsEveryFileInPlaceAndCachesContentAndArchives()
        {
            var storage = NewFolder("storage");
            var folder = NewFolder("maps");
            var installer = await Installer(HillsMapId, folder, storage);
            // The server's counter runs on across all tests, so only its rise during this install
            // is compared.
            var served = TestClient.StandIn.StorageFilesServed;

            await installer.Install();

            foreach (var file in installer.content.files)
                Assert.Equal(file.Value.fullFileHash, SHA256.HashData(File.ReadAllBytes(folder + "\\" + file.Key)));
            Assert.True(await installer.VerifyFast());
            Assert.True(await installer.VerifySlow());
            Assert.Equal(installer.content.files.Count, await installer.VerifySlowCount());
            // Each file was fetched exactly once.
            Assert.Equal(installer.content.files.Count, TestClient.StandIn.StorageFilesServed - served);

            var description = await Server.DownloadModDescription(HillsMapId);
            // The content list is also cached in storage under the ModContentHash from the mod's
            // description, with the same file names.
            Assert.Equal(installer.content.files.Keys, ModInstaller.ReadContentFromCache(new Id32(description.ModContentHash), storage).files.Keys);

            // A second folder takes the files from the archive cache.
            served = TestClient.StandIn.StorageFilesServed;
            var second = await Installer(HillsMapId, NewFolder("maps"), storage);
            await second.Install();
            Assert.True(await second.VerifySlow());
            // The counter did not rise, so all files came from the archives the first install left
            // in storage.
            Assert.Equal(served, TestClient.StandIn.StorageFilesServed);
        }

        [Fact]
        public async Task ADownloadThatFailsOrEndsShortIsTriedAgain()
        {
            var installer = await Installer(HillsMapId, NewFolder("maps"), NewFolder("storage"));
            // The next GetStorageFiles request fails and the one after it arrives one byte short.
            // Install has 30 s to get past both, and WaitAsync throws if it does not.
            TestClient.StandIn.StorageErrors = 1;
            TestClient.StandIn.StorageCuts = 1;
            try
            {
                await installer.Install().WaitAsync(TimeSpan.FromSeconds(30));
                // Both counters back at zero means each forced failure was met.
                Assert.Equal(0, TestClient.StandIn.StorageErrors + TestClient.StandIn.StorageCuts);
            }
            finally
            {
                // Reset even when the test fails, so later tests on the shared server get normal
                // answers.
                TestClient.StandIn.StorageErrors = TestClient.StandIn.StorageCuts = 0;
            }
            Assert.True(await installer.VerifySlow());
        }

        [Fact]
        public async Task AChangedFileFailsTheSlowCheckAndInstallRepairsIt()
        {
            var folder = NewFolder("maps");
            var installer = await Installer(HillsMapId, folder, NewFolder("storage"));
            await installer.Install();
            // Appending a comment changes one installed .lua file; the fast check is expected not
            // to notice, and the slow check to fail.
            var changed = folder + "\\" + installer.content.files.Keys.First(k => k.EndsWith(".lua"));
            File.AppendAllText(changed, "-- changed");

            Assert.True(await installer.VerifyFast());
            Assert.False(await installer.VerifySlow());
            // A new installer with an empty storage folder downloads the file again, and then the
            // first installer's slow check passes.
            await (await Installer(HillsMapId, folder, NewFolder("storage"))).Install();
            Assert.True(await installer.VerifySlow());
        }

        [Fact]
        public async Task ADamagedArchiveIsDeletedAndFetchedAgain()
        {
            var storage = NewFolder("storage");
            var folder = NewFolder("maps");
            var installer = await Installer(HillsMapId, folder, storage);
            await installer.Install();
            // One .sgb file's cached archive is overwritten with text that is not gzip, and its
            // installed copy is deleted, so the next install must read that archive.
            var file = installer.content.files.First(f => f.Key.EndsWith(".sgb"));
            File.WriteAllText(Archive(storage, file.Value.fullFileHash), "not gzip");
            File.Delete(folder + "\\" + file.Key);

            // That install is expected to throw and remove the bad archive, so the following
            // install downloads it afresh.
            await Assert.ThrowsAnyAsync<Exception>(async () => await (await Installer(HillsMapId, folder, storage)).Install());
            Assert.False(File.Exists(Archive(storage, file.Value.fullFileHash)));

            await (await Installer(HillsMapId, folder, storage)).Install();
            Assert.True(await installer.VerifySlow());
        }

        [Fact]
        public async Task APathOutsideTheInstallFolderIsSkipped()
        {
            var storage = NewFolder("storage");
            var parent = NewFolder("outside");
            var folder = Directory.CreateDirectory(Path.Combine(parent, "game")).FullName;
            var map = await ModInstaller.ReadContentFromModId(HillsMapId, storage);
            var content = new ModContent();
            // With folder = parent\game, the key x\..\..\escaped.lua resolves to
            // parent\escaped.lua, outside folder; DirectorySeparatorChar makes it a real path on
            // the running system.
            var escaping = string.Join(Path.DirectorySeparatorChar, "x", "..", "..", "escaped.lua");
            content.files[escaping] = map.files.First(f => f.Key.EndsWith(".lua")).Value;

            await new ModInstaller(folder, content, storage).Install();

            // A search of all of parent, game included, must find no file, so the entry was
            // skipped rather than written anywhere.
            Assert.Empty(Directory.GetFiles(parent, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task InstallDeletesExtraFilesOfTheModsFolderAndUninstallRemovesItAll()
        {
            var folder = NewFolder("game");
            // A file the mod does not list, in the mod's folder; Install is expected to delete it.
            var modFolder = Directory.CreateDirectory(folder + @"\Engine\Locale\Russian").FullName;
            File.WriteAllText(Path.Combine(modFolder, "extra.txt"), "not the mod's");
            var installer = await Installer(RuFontId, folder, NewFolder("storage"));
            // A file that must not exist has no description.
            installer.content.files[@"Engine\Locale\Russian\stale.txt"] = null;

            await installer.Install();
            Assert.False(File.Exists(Path.Combine(modFolder, "extra.txt")));
            // The slow check passes with stale.txt absent.
            Assert.True(await installer.VerifySlow());

            // Called through IModInstaller. Afterwards the fast check fails, counts no file, and
            // the mod's folder is gone.
            await ((IModInstaller)installer).Uninstall();
            Assert.False(await installer.VerifyFast());
            Assert.Equal(0, await installer.VerifyFastCount());
            Assert.False(Directory.Exists(modFolder));
        }

        [Fact]
        public async Task FreeSpaceCheckNamesTheDriveThatLacksRoom()
        {
            var storage = NewFolder("storage");
            var installer = await Installer(HillsMapId, NewFolder("maps"), storage);

            // One byte each fits, so no drive is named.
            Assert.Null(installer.CheckFreeSpace(1, 1));
            // Asking for long.MaxValue / 2 must name the drive that lacks room by its lower-cased
            // letter, here storage's drive, for example "c" for C:\.
            Assert.Equal(storage.Substring(0, 1).ToLower(), installer.CheckFreeSpace(long.MaxValue / 2, 1));
        }

        [Fact]
        public async Task TheLobbyUpdaterInstallsTheDefaultMapsWhenTheServerHasNewOnes()
        {
            var mapFolder = Options.DefaultSS + "\\" + Constants.MapPath;
            var serverTime = TestClient.StandIn.Mods.LastMapsUpdateTime;
            // Waits until the updater has recorded the server's LastMapsUpdateTime before one
            // default map is deleted.
            Assert.True(await TestClient.WaitFor(() => Options.GameInstallationOptions.LastInstalledMapsUpdateTime == serverTime));
            File.Delete(mapFolder + "\\2p_tiny_lake.sgb");

            // A recorded time of zero is older than the server's, so the updater should install
            // the default maps again.
            Options.GameInstallationOptions.LastInstalledMapsUpdateTime = 0;

            // Done when the server's time is recorded again and the deleted map is back.
            Assert.True(await TestClient.WaitFor(() => Options.GameInstallationOptions.LastInstalledMapsUpdateTime == serverTime
                && File.Exists(mapFolder + "\\2p_tiny_lake.sgb")));
            // The default install must not put 4p_tiny_hills.sgb in this folder.
            Assert.False(File.Exists(mapFolder + "\\4p_tiny_hills.sgb"));
            // The new time is also saved in garnotecSettings.json under Options.DefaultSS.
            Assert.Contains(serverTime.ToString(), File.ReadAllText($@"{Options.DefaultSS}\garnotecSettings.json"));
        }
    }
}
