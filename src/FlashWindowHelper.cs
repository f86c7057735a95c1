using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LantaDor.WinApi;

namespace LantaDor
{
    public class FlashWindowHelper
    {
        /// <summary>Flash caption and taskbar button until the window comes to the foreground.</summary>
        private const uint FlashAllUntilForeground = 3 | 12;

        private readonly Application _application;

        public FlashWindowHelper(Application application)
        {
            _application = application;
        }

        /// <summary>Flashes the main window in the taskbar when it is not the active window.</summary>
        public void FlashApplicationWindow()
        {
            var window = _application?.MainWindow;
            if (window == null || window.IsActive)
                return;

            var info = new FlashWindowInfo
            {
                Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
                Window = new WindowInteropHelper(window).Handle,
                Flags = FlashAllUntilForeground,
                Count = uint.MaxValue,
            };
            Externs.FlashWindowEx(ref info);
        }
    }
}
