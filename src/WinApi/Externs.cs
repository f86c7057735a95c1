/*
 * Win32 imports that open a process, read, write and reprotect its memory, and show, test or flash
 * windows. A handle from OpenProcess with ProcessMemoryAccess feeds the memory calls and is
 * released with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace LantaDor.WinApi
{
    /// <summary>
    /// kernel32 and user32 calls. Addresses are 32-bit, as in the 32-bit game.
    /// </summary>
    public static class Externs
    {
        /// <summary>VM read, write and operation, and query information.</summary>
        public const uint ProcessMemoryAccess = 0x0438;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        /// <summary>
        /// When this returns false, SetLastError lets Marshal.GetLastWin32Error report the cause.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr process, int baseAddress, byte[] buffer, int size, out int numberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteProcessMemory(IntPtr process, int baseAddress, byte[] buffer, int size, out int numberOfBytesWritten);

        /// <summary>
        /// Takes a PAGE_ protection value and returns the previous one in oldProtect, so it can be
        /// put back after a write.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool VirtualProtectEx(IntPtr process, int address, int size, uint newProtect, out uint oldProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr window, WindowShowStyle command);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        public static extern bool FlashWindowEx(ref FlashWindowInfo info);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FlashWindowInfo
    {
        /// <summary>
        /// Must hold Marshal.SizeOf&lt;FlashWindowInfo&gt;(): 4+4+12 = 20 bytes in a 32-bit
        /// process, and 32 with padding in a 64-bit one.
        /// </summary>
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    /// <summary>
    /// The values are the Win32 SW_ codes, so gaps such as 4 and 7 are codes left out here.
    /// </summary>
    public enum WindowShowStyle
    {
        Hide = 0,
        ShowNormal = 1,
        ShowMinimized = 2,
        ShowMaximized = 3,
        Show = 5,
        Minimize = 6,
        Restore = 9,
    }
}
