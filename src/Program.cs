/*
 * Starts the launcher. It sets up logging and the dependency-injection container, keeps long-lived
 * services in static fields, runs a one-time cleanup and ends other instances. It then runs the
 * WPF UI or a console window until that closes, and afterwards sends a disconnect through a VLAN
 * UDP client resolved from its own scope.
 */
using Communication;
using DowOnline.Api.Server;
using DowOnline.Api.VLANServer;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Windows;

namespace LantaDor
{
    public class Program
    {
        /// <summary>
        /// A process-wide clock; ProcessQueryCacheService measures cache age against its elapsed
        /// milliseconds.
        /// </summary>
        public static readonly Stopwatch Timer = Stopwatch.StartNew();

        private static StatisticsService s_statisticsService;
        private static AuthorizationService s_authorizationService;

        private static Sniffing.RawSockets.SoulstormHostInfoPoller s_soulstormHostInfoPoller;
        private static Network.UDP.UDPConnectionServiceWorker s_udpConnectionServiceWorker;

        public static IServiceProvider RootServiceProvider { get; private set; }

        /// <summary>
        /// WPF requires the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The outer handler only catches what the inner handler itself throws, such as a
            // failing log call or message box.
            try
            {
                try
                {
                    ConfigureLogging();

                    SetupServices();
                    RunBackgroundServices();

                    TryRemoveLegacyInstallation();

                    System.Console.WriteLine("InitList");

                    if (!Directory.Exists(LantaDor.Config.garnoTecFolder))
                    {
                        System.Console.WriteLine("create Dir" + LantaDor.Config.garnoTecFolder);
                        Directory.CreateDirectory(LantaDor.Config.garnoTecFolder);
                    }

                    try
                    {
                        KillOtherGarnotecProcesses();
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error while killing garnotec processes");
                    }

                    Log.Information($"ServerGc:{GCSettings.IsServerGC}  LatencyMode:{GCSettings.LatencyMode}");


                    // The check is case-insensitive and trims spaces, so " -NoGui " also selects
                    // console mode. Both modes block until closed, so the disconnect below runs at
                    // shutdown.
                    if (args.Any(x => x.ToLower().Trim() == "-nogui"))
                    {
                        ConsoleInit();
                    }
                    else
                    {
                        WPFInit();
                    }

                    SendGameDisconnectToServer();

                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not start the program(4)");
                    MessageBox.Show("Could not start the program(4)\n" + e.Message + "\n" + e.StackTrace);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not start the program(1)");
                MessageBox.Show("Could not start the program(1)\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        public static void SetupServices()
        {
            var services = new ServiceCollection();
            new Startup().ConfigureServices(services);
            // Passing true turns on scope validation, so scoped services must come from a created
            // scope, as in SendGameDisconnectToServer.
            RootServiceProvider = services.BuildServiceProvider(true);
        }

        public static void RunBackgroundServices()
        {
            // Holding the resolved instances in static fields keeps them reachable for the whole
            // run.
            s_statisticsService = RootServiceProvider.GetRequiredService<StatisticsService>();
            s_authorizationService = RootServiceProvider.GetRequiredService<AuthorizationService>();

            s_soulstormHostInfoPoller = RootServiceProvider.GetRequiredService<Sniffing.RawSockets.SoulstormHostInfoPoller>();
            s_udpConnectionServiceWorker = RootServiceProvider.GetRequiredService<Network.UDP.UDPConnectionServiceWorker>();
        }

        private static void SendGameDisconnectToServer()
        {
            using (var scope = RootServiceProvider.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<VLANServerUDPClient>().SendDisconnectMessage();
            }
        }

        private static void KillOtherGarnotecProcesses()
        {
            int thisProcId = Process.GetCurrentProcess().Id;

            // Skips the current process by Id. A failed kill is logged, and the loop moves on to
            // the next process.
            foreach (Process p in Process.GetProcessesByName("garnotec").Where(x => x.Id != thisProcId))
            {
                try
                {
                    p.Kill();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Could not kill another garnotec process");
                }
            }
        }

        private static void WPFInit()
        {
            Log.Information("GARNOTEC started in WPF mode");

            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
        private static void ConsoleInit()
        {
            Log.Information("GARNOTEC started in nogui mode");
            try
            {
                // Writes to the working directory and ignores write errors, so an existing
                // nogui.bat would still be started. WaitForExit keeps the program running until
                // that window closes.
                File.WriteAllText("nogui.bat", "echo OFF\necho GARNOTEC started in console mode\necho Close this window to close it\npause");
            }
            catch { }

            Process.Start(new ProcessStartInfo { FileName = "nogui.bat" }).WaitForExit();
        }

        static void ConfigureLogging()
        {
            // The global minimum is Debug, so the file sink receives Debug and above. Log files
            // roll daily, are capped at 1024*1024*1024 bytes each, and at most 5 are kept. Events
            // are also sent as JSON over UDP to port 11201 on the first server domain.
            Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.FromLogContext()
                .Enrich.With(new LantaDor.Logging.AccountTokenEnricher())
                .WriteTo.File(path: Config.garnoTecFolder + "GarnoTec.log",
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 5,
                    rollingInterval: RollingInterval.Day,
                    restrictedToMinimumLevel: LogEventLevel.Verbose)
                .WriteTo.Udp(Communication.Constants.ServerDomains[0], 11201, System.Net.Sockets.AddressFamily.InterNetwork, formatter: new Logging.JsonLogFormatter())
                .CreateLogger();
        }

        static void TryRemoveLegacyInstallation()
        {
            try
            {
                // Reading Options here loads the options file if nothing has loaded it yet. The
                // flag is set only after CleanUp returns, so a cleanup that throws is retried on
                // the next start. Setting the flag also saves the options file.
                if (!Options.RemovedLegacyInstallation)
                {
                    var cleanupService = new Services.CleanupOldInstallationService();
                    cleanupService.CleanUp();

                    Options.RemovedLegacyInstallation = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during old installation cleanup");
            }
        }
    }
}
