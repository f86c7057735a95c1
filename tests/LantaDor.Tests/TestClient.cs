extern alias standin;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LantaDor.Tests
{
    /// <summary>
    /// Starts the stand-in server, then the client as Program.Main does minus the window, once for
    /// all tests. Every file lies in a temporary folder: the data folder, the default game folder
    /// (with its warnings.log) and the mod storage, which options.txt names before the client starts.
    /// </summary>
    public static class TestClient
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "garnotec-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string GameFolder;
        public static readonly string ModStorage;
        public static readonly standin::StandInServer.Server StandIn;

        static TestClient()
        {
            // Special folders that don't exist read as empty here: they are made first.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "localappdata")).FullName);
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home", "Desktop")).Parent.FullName);
            GameFolder = NewGameFolder("game");
            File.WriteAllText(GameFolder + @"\warnings.log", "");
            ModStorage = Directory.CreateDirectory(Path.Combine(Root, "modstorage")).FullName;
            Directory.CreateDirectory(Config.garnoTecFolder);
            File.WriteAllLines(Config.garnoTecFolder + "options.txt", new[]
            {
                "vlanserveripep=127.0.0.1:11168",
                "ssloc=0" + GameFolder,
                "defssloc=" + GameFolder,
                "modstorage=" + ModStorage,
                // The alert's sound player is WPF's, which does not run here.
                "lobbysoundalert=False",
                "version=" + Version.StructuredVersion,
            });

            StandIn = standin::StandInServer.Server.Start(Path.Combine(AppContext.BaseDirectory, "data"), Version.IntVersion);
            Program.SetupServices();
            Program.RunBackgroundServices();
            AppDomain.CurrentDomain.ProcessExit += (_, __) =>
            {
                try
                {
                    Directory.Delete(Root, true);
                }
                catch (IOException)
                {
                }
            };
        }

        public static void EnsureStarted()
        {
        }

        public static T Get<T>() => Program.RootServiceProvider.GetRequiredService<T>();

        /// <summary>A folder that passes GameSearcher.IsGameLocation, its path in lower case as Options keeps it.</summary>
        public static string NewGameFolder(string name)
        {
            var folder = Path.Combine(Root, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + @"\Soulstorm.exe", "");
            foreach (var part in new[] { "DXP2", "W40K", "Engine" })
                Directory.CreateDirectory(folder + @"\" + part);
            return folder;
        }

        public static async Task<bool> WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                await Task.Delay(100);
            }
            return true;
        }
    }

    public abstract class ClientTest
    {
        protected ClientTest()
        {
            TestClient.EnsureStarted();
        }
    }
}
