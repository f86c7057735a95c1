/*
 * Reads player statistics and game time straight from a running game process's memory.
 * TryParsePlayersInfo first makes the shared SoulstormProcessCacheStorageService hold a handle and
 * base addresses for the process. It then follows two pointer chains from those bases and reads up
 * to eight fixed-size player records in a row. TryParsePlayerInfo decodes each record, and
 * ReadString fetches the name the record points to. Any exception is logged and yields null.
 */
using Communication.DowPackets;
using LantaDor.WinApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
	public static class SoulstormInfoParser
	{
		private static readonly SoulstormProcessCacheStorageService s_soulstormProcessCacheStorageService = SoulstormProcessCacheStorageService.Instance;

		private static InGamePlayerInfo TryParsePlayerInfo(byte[] data, IntPtr proc)
		{
			// A record is accepted only if it is 156 bytes, byte 0 is at least 0xE8 and byte 1
			// equals 3; a rejected record ends the player list.
			if (data.Length != 156 || data[0] < 0xE8 || data[1] != 3)
			{
				return null;
			}
			// Fields are little-endian values at fixed offsets in the record. relsCaptured is not
			// read and is always -1, and dead is set when the value at offset 64 has all bits set.
			return new InGamePlayerInfo
			{
				playerName = ReadString(data, 4, proc, 42),
				unitsKilled = BitConverter.ToInt32(data, 40),
				buildingsRazed = BitConverter.ToInt32(data, 48),
				unitsLost = BitConverter.ToInt32(data, 52),
				buildingsLost = BitConverter.ToInt32(data, 56),
				armySize = BitConverter.ToInt32(data, 60),
				reqGathered = BitConverter.ToSingle(data, 68),
				pwrGathered = BitConverter.ToSingle(data, 72),
				reqSpent = BitConverter.ToSingle(data, 88),
				pwrSpent = BitConverter.ToSingle(data, 92),
				researchCount = BitConverter.ToInt32(data, 128),
				unitUpgrades = BitConverter.ToInt32(data, 132),
				reinforcedUnits = BitConverter.ToInt32(data, 136),
				relsCaptured = -1,
				race = data[20],
				team = data[32],
				bot = data[16] == 1,
				dead = (BitConverter.ToUInt32(data, 64) == uint.MaxValue)
			};
		}

		public static InGameInfo TryParsePlayersInfo(Process process)
		{
			s_soulstormProcessCacheStorageService.EnsureProcessCache(process);
			IntPtr openProcessHandle = s_soulstormProcessCacheStorageService.OpenProcessHandle;
			try
			{
				List<InGamePlayerInfo> list = new List<InGamePlayerInfo>();
				byte[] buffer = new byte[4];
				// Addresses are handled as 32-bit ints. Each read replaces the 4-byte buffer with
				// the value stored at the previous value plus an offset, and three hops from the
				// executable base lead to the game time.
				Externs.ReadProcessMemory(openProcessHandle, s_soulstormProcessCacheStorageService.SoulstormExeBaseAddr.ToInt32() + 7327432, buffer, 4, out _);
				Externs.ReadProcessMemory(openProcessHandle, BitConverter.ToInt32(buffer, 0) + 224, buffer, 4, out _);
				Externs.ReadProcessMemory(openProcessHandle, BitConverter.ToInt32(buffer, 0) + 60, buffer, 4, out _);
				int gameTime = BitConverter.ToInt32(buffer, 0);
				// Three more hops, this time from the wxpmod.dll base, give the address of the
				// first player record.
				Externs.ReadProcessMemory(openProcessHandle, s_soulstormProcessCacheStorageService.WxpmodDllBaseAddr.ToInt32() + 4399628, buffer, 4, out _);
				Externs.ReadProcessMemory(openProcessHandle, BitConverter.ToInt32(buffer, 0), buffer, 4, out _);
				Externs.ReadProcessMemory(openProcessHandle, BitConverter.ToInt32(buffer, 0) + 44, buffer, 4, out _);
				int address = BitConverter.ToInt32(buffer, 0);
				// Records lie back to back: with the first at address A, the next are at A+156,
				// A+312 and so on, up to 8, stopping at the first rejected record.
				for (int j = 0; j < 8; j++)
				{
					byte[] playerData = new byte[156];
					Externs.ReadProcessMemory(openProcessHandle, address, playerData, 156, out _);
					InGamePlayerInfo inGamePlayerInfo = TryParsePlayerInfo(playerData, openProcessHandle);
					if (inGamePlayerInfo == null)
					{
						break;
					}
					list.Add(inGamePlayerInfo);
					address += 156;
				}
				// When no record is accepted the method returns null, the same as on an error.
				if (list.Count > 0)
				{
					return new InGameInfo
					{
						players = list.ToArray(),
						gameTime = gameTime
					};
				}
			}
			catch (Exception e)
			{
				Serilog.Log.Error(e, "Error while Parsing players info from process");
			}
			return null;
		}

		private static string ReadString(byte[] data, int start, IntPtr pHandle, int maxLenBytes)
		{
			// The record holds a begin pointer and an end pointer, and their difference is the
			// byte length. For begin 0x1000 and end 0x1010 that is 16 bytes, or 8 UTF-16
			// characters. A negative length, or one above maxLenBytes (42 for names), gives null.
			int address = BitConverter.ToInt32(data, start);
			int length = BitConverter.ToInt32(data, start + 4) - address;
			if (length < 0 || length > maxLenBytes)
			{
				return null;
			}
			byte[] buffer = new byte[length];
			Externs.ReadProcessMemory(pHandle, address, buffer, length, out _);
			return Encoding.Unicode.GetString(buffer);
		}
	}
}
