/*
 * Singleton cache of what reading the game process needs: an open process handle, the base
 * addresses of the executable and wxpmod.dll, and the main module path, all tied to one process
 * id. EnsureProcessCache refreshes them under a lock when the id changes or any of them is
 * missing. FogDisabled is kept for the same process and cleared for a new one. Dispose and the
 * finalizer close the handle.
 */
using System;
using System.Diagnostics;
using LantaDor.WinApi;
using Serilog;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
	public class SoulstormProcessCacheStorageService : IDisposable
	{
		public static readonly SoulstormProcessCacheStorageService Instance = new SoulstormProcessCacheStorageService();

		private bool _disposedValue;

		private readonly object _locker = new object();

		private int _lastProcessId = -1;

		public IntPtr SoulstormExeBaseAddr
		{
			get;
			private set;
		}

		public IntPtr WxpmodDllBaseAddr
		{
			get;
			private set;
		}

		public IntPtr OpenProcessHandle
		{
			get;
			private set;
		}

		public string MainModuleFileName
		{
			get;
			private set;
		}

		public bool? FogDisabled
		{
			get;
			set;
		}

		private SoulstormProcessCacheStorageService()
		{
		}

		/// <summary>
		/// Opens the process once per process id, closing the handle of the one before, and reads
		/// the module addresses. A failure leaves the fields unset, and the next call tries again.
		/// </summary>
		public void EnsureProcessCache(Process process)
		{
			lock (_locker)
			{
				// The cache is reused only when the id matches and AllFieldsProperlyInitialized
				// holds; a missing value for the same id triggers a full reread.
				if (process.Id == _lastProcessId && AllFieldsProperlyInitialized())
					return;

				// FogDisabled survives a reread for the same id and resets to unknown for a new
				// process.
				if (process.Id != _lastProcessId)
					FogDisabled = null;
				// The old handle is closed before the process is reopened, so a reread leaves one
				// handle open.
				if (OpenProcessHandle != IntPtr.Zero)
					Externs.CloseHandle(OpenProcessHandle);
				_lastProcessId = process.Id;
				OpenProcessHandle = IntPtr.Zero;
				SoulstormExeBaseAddr = IntPtr.Zero;
				WxpmodDllBaseAddr = IntPtr.Zero;
				MainModuleFileName = null;
				try
				{
					OpenProcessHandle = Externs.OpenProcess(Externs.ProcessMemoryAccess, false, process.Id);
					MainModuleFileName = process.MainModule.FileName;
					SoulstormExeBaseAddr = process.MainModule.BaseAddress;
					// If wxpmod.dll isn't loaded, WxpmodDllBaseAddr stays zero, and each later
					// call reopens the process until the module appears.
					foreach (ProcessModule module in process.Modules)
					{
						if (string.Equals(module.ModuleName, "wxpmod.dll", StringComparison.OrdinalIgnoreCase))
							WxpmodDllBaseAddr = module.BaseAddress;
					}
				}
				catch (Exception e)
				{
					Log.Error(e, "Could not read the game process");
				}
			}
		}

		public bool AllFieldsProperlyInitialized()
		{
			// Any zero handle or address, or a null path, counts as not initialized.
			return OpenProcessHandle != IntPtr.Zero && SoulstormExeBaseAddr != IntPtr.Zero
				&& WxpmodDllBaseAddr != IntPtr.Zero && MainModuleFileName != null;
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag makes the handle close only once, whether Dispose or the finalizer runs
			// first.
			if (!_disposedValue)
			{
				LantaDor.WinApi.Externs.CloseHandle(OpenProcessHandle);
				_disposedValue = true;
			}
		}

		~SoulstormProcessCacheStorageService()
		{
			Dispose(disposing: false);
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
	}
}
