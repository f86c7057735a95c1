using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Communication;
using LantaDor.Games.DawnOfWarSoulstorm;
using LantaDor.Logging;
using Newtonsoft.Json;
using Serilog;
using Xunit;

namespace LantaDor.Tests
{
    public class SignInLoggingOptionsTests : ClientTest
    {
        /// <summary>
        /// Builds hardware descriptions that differ only in the CPU field, so the login test can
        /// tell whether the token depends on the machine.
        /// </summary>
        private static RawHWID Hardware(string cpu) => new RawHWID
        {
            CpuIdentifier = cpu,
            ProductIdentifier = "Board 1",
            HddIdentifier = new[] { "Disk 1", "Disk 2" },
            BiosIdentifier = "Bios 1",
        };

        [Fact]
        public async Task LoginByHardwareGivesOneTokenPerMachineAndRenewalKeepsIt()
        {
            var token = await Server.LoginByHwid(Hardware("Cpu A").ToHWID());
            var again = await Server.LoginByHwid(Hardware("Cpu A").ToHWID());
            var other = await Server.LoginByHwid(Hardware("Cpu B").ToHWID());
            // Renewal gets the existing token with the same hardware, and the assert expects that
            // token back rather than a new one.
            var renewed = await Server.EnsureLoginToken(token, Hardware("Cpu A").ToHWID());

            Assert.Equal(token, again);
            Assert.NotEqual(token, other);
            Assert.Equal(token, renewed);
        }

        [Fact]
        public async Task ALogEventReachesTheServerAsJsonWithTokenAndNickname()
        {
            // Sets the name that the sent event is expected to carry in its Nickname field.
            TestClient.Get<SoulstormNicknameProvider>().LatestPlayerName = "LogTester";
            // Disposing the logger at the end of the using block flushes the UDP sink, so the
            // event is sent before the test starts waiting for it.
            using (var logger = new LoggerConfiguration()
                .Enrich.With(new AccountTokenEnricher())
                .WriteTo.Udp("127.0.0.1", TestClient.StandIn.LogPort, AddressFamily.InterNetwork, formatter: new JsonLogFormatter())
                .CreateLogger())
            {
                logger.Warning("Fog toggled {Times} times", 3);
            }

            string line = null;
            Assert.True(await TestClient.WaitFor(() => (line = TestClient.StandIn.ClientLog.LastOrDefault(l => l.Contains("Fog toggled"))) != null));
            var message = JsonConvert.DeserializeObject<ClientLogMessage>(line);
            // The message is the rendered template with {Times} filled in as 3, followed by a line
            // break.
            Assert.Equal("Fog toggled 3 times" + Environment.NewLine, message.Message);
            // 3 is Warning in Serilog's LogEventLevel order (Verbose 0, Debug 1, Information 2,
            // Warning 3).
            Assert.Equal(3, message.LogEventLevel);
            Assert.Equal("LogTester", message.Nickname);
            // A client without a token yet is expected to send an empty array, not null.
            Assert.Equal(TestClient.Get<AuthorizationService>().Token ?? Array.Empty<byte>(), message.LogSourceAccountToken);
        }

        [Fact]
        public void OptionsComeBackAfterReloadSkipBrokenLinesAndMigrateOldFiles()
        {
            var file = Config.garnoTecFolder + "options.txt";
            // A recognisable 32-byte hash holding the bytes 1 through 32.
            var hash = new Id32(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
            // Each setter is expected to save options.txt at once; the file is read straight
            // afterwards with no explicit save.
            Options.ChatFlash = false;
            Options.ShowMmrInGame = false;
            Options.AddModContent(77, hash);
            var saved = File.ReadAllText(file);
            Assert.Contains("chatflash=False", saved);
            Assert.Contains("modcontent=77|" + hash.ToHEXString(), saved);

            // Written by 2.8.0 with a line that can't be read: MMR in game comes back on.
            File.WriteAllText(file, saved.Replace("chatflash=False", "chatflash=True")
                .Replace("version=" + Version.StructuredVersion, "version=2.8.0") + "not a setting\n");
            // Clearing the in-memory map makes the assert below prove that the entry came back
            // from the file.
            Options.modContents.Clear();
            // Load must read chatflash=True, skip the line that is not a setting, and turn
            // ShowMmrInGame back on because the version line reads 2.8.0.
            Options.Load();

            Assert.True(Options.ChatFlash);
            Assert.True(Options.ShowMmrInGame);
            Assert.Equal(hash, Options.modContents[77]);
            // Loading keeps the default game folder that TestClient wrote as defssloc.
            Assert.Equal(TestClient.GameFolder, Options.DefaultSS);
            // The migration's save keeps the lines that follow the version line.
            Assert.Contains("modcontent=77|" + hash.ToHEXString(), File.ReadAllText(file));
        }

        [Fact]
        public void TheInstallSettingsOfTheDefaultGameAreWrittenAndRead()
        {
            // The settings file lives inside the default game folder, not in the data folder.
            var settingsFile = $@"{Options.DefaultSS}\garnotecSettings.json";
            var serverTime = TestClient.StandIn.Mods.LastMapsUpdateTime;
            Options.GameInstallationOptions.LastInstalledMapsUpdateTime = serverTime;
            Options.TrySaveGameInstallationSettings();
            Assert.Contains(serverTime.ToString(), File.ReadAllText(settingsFile));

            // Rewrites the file by hand with only this one property, so the loaded value can come
            // only from the file.
            File.WriteAllText(settingsFile, "{\"LastInstalledMapsUpdateTime\":" + serverTime + "}");
            // Zeroing the value in memory first shows that Load reads it back.
            Options.GameInstallationOptions.LastInstalledMapsUpdateTime = 0;
            Options.Load();
            Assert.Equal(serverTime, Options.GameInstallationOptions.LastInstalledMapsUpdateTime);

            // First start: neither options.txt nor the settings file exists yet.
            File.Delete(Config.garnoTecFolder + "options.txt");
            File.Delete(settingsFile);
            Options.Load();
            // Load is expected to create the settings file when none exists.
            Assert.True(File.Exists(settingsFile));

            // The first game folder found becomes the default, and its settings are read.
            var found = TestClient.NewGameFolder("found");
            File.WriteAllText($@"{found}\garnotecSettings.json", "{\"LastInstalledMapsUpdateTime\":5}");
            Options.DefaultSS = null;
            try
            {
                Options.SetInstallLocation(found, false);
                Assert.Equal(5, Options.GameInstallationOptions.LastInstalledMapsUpdateTime);
            }
            finally
            {
                // Removes the extra folder and restores the default, so later tests see the game
                // folder TestClient set up.
                Options.installLocations.TryRemove(found, out _);
                Options.DefaultSS = TestClient.GameFolder;
            }
        }

        [Fact]
        public void CleanUpRemovesTheOldShortcutAndFilesUnlessRunFromTheOldFolder()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The desktop resolves under the temporary root because TestClient pointed HOME there,
            // so the shortcut below is written outside any real desktop.
            Assert.StartsWith(TestClient.Root, desktop);
            File.WriteAllText(desktop + "\\DowOnline.LNK", "");
            Directory.CreateDirectory(Config.dowOnlineFolder);
            var oldFile = Config.dowOnlineFolder + "DowOnline.exe";
            File.WriteAllText(oldFile, "");
            // The old executable is given an early creation time before cleanup runs.
            File.SetCreationTime(oldFile, new DateTime(2020, 1, 1));
            var service = new Services.CleanupOldInstallationService();

            var workingFolder = Environment.CurrentDirectory;
            try
            {
                // Running from the old folder, the shortcut is expected to go but the old files to
                // stay.
                Environment.CurrentDirectory = Config.dowOnlineFolder;
                service.CleanUp();
                Assert.False(File.Exists(desktop + "\\DowOnline.LNK"));
                Assert.True(File.Exists(oldFile));
            }
            finally
            {
                // The working directory is process-wide, so it is restored even if an assert
                // fails.
                Environment.CurrentDirectory = workingFolder;
            }

            // Run again from the normal working folder, cleanup is expected to remove the old
            // file.
            service.CleanUp();
            Assert.False(File.Exists(oldFile));
        }
    }
}
