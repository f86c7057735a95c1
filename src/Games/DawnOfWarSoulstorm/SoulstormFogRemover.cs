/*
 * Toggles the game's fog in a running Soulstorm process by overwriting bytes at fixed addresses in
 * its memory. SetFogStatus takes the process handle from the shared process cache and applies the
 * same three patches at two address sets (the ...12 and ...Steam constants). An address set whose
 * bytes don't match the expected values fails without writing anything. Each write is guarded by
 * reading the target and comparing it to the expected current bytes, so repeating a call in the
 * same direction does no harm. The cache's FogDisabled flag changes only when at least one address
 * set reports success.
 */
using System;
using System.Linq;
using LantaDor.WinApi;
using Serilog;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
    public static class SoulstormFogRemover
    {
        /// <summary>
        /// Six x86 NOP bytes. They are written over the two six-byte instructions when fog is
        /// disabled, and EnableFog expects to find them there.
        /// </summary>
        private static readonly byte[] s_nop6 = { 0x90, 0x90, 0x90, 0x90, 0x90, 0x90 };
        /// <summary>
        /// Four-byte value written at the Float512 address when fog is disabled. s_codeF512 is the
        /// value EnableFog expects there and writes back.
        /// </summary>
        private static readonly byte[] s_float512 = { 0x00, 0x00, 0x00, 0x44 };
        private static readonly byte[] s_codeF512 = { 0x00, 0x00, 0xC0, 0x42 };
        /// <summary>
        /// Original instruction bytes at the fog and sky-distance addresses. DisableFog checks for
        /// them before writing the NOPs, and EnableFog restores them.
        /// </summary>
        private static readonly byte[] s_jmpFog = { 0xd9, 0x81, 0x60, 0x0c, 0x00, 0x00 };
        private static readonly byte[] s_jmpMapSkyDistance = { 0xd9, 0x9b, 0x70, 0x0c, 0x00, 0x00 };

        private static readonly SoulstormProcessCacheStorageService s_soulstormProcessCacheStorageService = SoulstormProcessCacheStorageService.Instance;
        
        /// <summary>
        /// Absolute addresses inside the target process. They only fit the executable layout they
        /// belong to, which is why CheckToggleMemory verifies the contents before it writes.
        /// </summary>
        private const int FogAddress12 = 0x745570;
        private const int Float512Address12 = 0x863730;
        private const int MapSkyDistanceAddress12 = 0x7470CA;
        
        private const int FogAddressSteam = 0x8282F0;
        private const int Float512AddressSteam = 0xAF54C8;
        private const int MapSkyDistanceAddressSteam = 0x82A33A;

        public static void SetFogStatus(System.Diagnostics.Process process, bool disableFog)
        {
            // Refreshes the cached handle and module data for this process. If any cached field is
            // missing there is no usable handle, so the call does nothing.
            s_soulstormProcessCacheStorageService.EnsureProcessCache(process);
            if (!s_soulstormProcessCacheStorageService.AllFieldsProperlyInitialized())
                return;

            var pHandle = s_soulstormProcessCacheStorageService.OpenProcessHandle;

            // The results of both address sets are OR-ed together, so success at either counts:
            // true for one set and false for the other gives true.
            var res = false;
            if (disableFog)
            {
                res |= DisableFog(pHandle, FogAddress12, Float512Address12, MapSkyDistanceAddress12);
                res |= DisableFog(pHandle, FogAddressSteam, Float512AddressSteam, MapSkyDistanceAddressSteam);
            }
            else
            {
                res |= EnableFog(pHandle, FogAddress12, Float512Address12, MapSkyDistanceAddress12);
                res |= EnableFog(pHandle, FogAddressSteam, Float512AddressSteam, MapSkyDistanceAddressSteam);
            }

            if (res)
                s_soulstormProcessCacheStorageService.FogDisabled = disableFog;
            else
                Log.Warning("Failed to set fog status");
        }

        /// <summary>
        /// The non-short-circuit &amp; makes every patch run even if an earlier one fails. The
        /// result is true only when all three report success.
        /// </summary>
        private static bool DisableFog(IntPtr pHandle, int fogAddress, int float512Address, int mapSkyDistanceAddress)
        {
            return
                CheckToggleMemory(fogAddress, s_jmpFog, s_nop6, pHandle) &
                CheckToggleMemory(float512Address, s_codeF512, s_float512, pHandle) &
                CheckToggleMemory(mapSkyDistanceAddress, s_jmpMapSkyDistance, s_nop6, pHandle);
        }

        private static bool EnableFog(IntPtr pHandle, int fogAddress, int float512Address, int mapSkyDistanceAddress)
        {
            return
                CheckToggleMemory(fogAddress, s_nop6, s_jmpFog, pHandle) &
                CheckToggleMemory(float512Address, s_float512, s_codeF512, pHandle) &
                CheckToggleMemory(mapSkyDistanceAddress, s_nop6, s_jmpMapSkyDistance, pHandle);
        }

        /// <summary>
        /// Reads checkVal.Length bytes at addr. If they equal checkVal, it makes the region
        /// writable (0x40 is PAGE_EXECUTE_READWRITE), writes setVal and returns the write result.
        /// Otherwise it returns true only when memory already holds setVal, so a repeated toggle
        /// still succeeds, while unknown bytes or a failed read give false.
        /// </summary>
        private static bool CheckToggleMemory(int addr, byte[] checkVal, byte[] setVal, IntPtr pHandle)
        {
            var buffer = new byte[checkVal.Length];

            if (Externs.ReadProcessMemory(pHandle, addr, buffer, buffer.Length, out var read) && read == buffer.Length && buffer.SequenceEqual(checkVal))
            {
                Externs.VirtualProtectEx(pHandle, addr, setVal.Length, 0x40, out var oldProtect);
                var res = Externs.WriteProcessMemory(pHandle, addr, setVal, setVal.Length, out _);
                // Restores the protection saved by the first VirtualProtectEx call, so the page
                // returns to its earlier access rights after the write.
                Externs.VirtualProtectEx(pHandle, addr, setVal.Length, oldProtect, out _);
                return res;
            }

            return setVal.SequenceEqual(buffer);
        }
    }
}
