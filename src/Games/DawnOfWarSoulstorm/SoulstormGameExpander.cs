/*
 * Observes console-reader events and, when a game starts loading, restores the main window of
 * every Soulstorm process the process query cache returns, bringing minimized windows back to
 * normal size.
 */
using System;
using System.Linq;
using LantaDor.Games.DawnOfWarSoulstorm.ConsoleReader;
using LantaDor.WinApi;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
    public class SoulstormGameExpander : ConsoleReaderObserver
    {
        public static readonly SoulstormGameExpander Instance = new();

        private static void RestoreGameWindow()
        {
            var processes = ProcessQueryCacheService.Instance.GetProcesses("Soulstorm", 15000).ToList();
            if (processes.Count <= 0)
                return;

            foreach (var process in processes)
                Externs.ShowWindow(process.MainWindowHandle, WindowShowStyle.Restore);
        }

        /// <summary>
        /// Only GameStartLoading is handled; every other event is ignored.
        /// </summary>
        public override void Update(ConsoleReaderEvent consoleReaderEvent)
        {
            if (consoleReaderEvent == ConsoleReaderEvent.GameStartLoading)
            {
                Serilog.Log.Verbose("Restoring game window");
                RestoreGameWindow();
            }
        }
    }
}
