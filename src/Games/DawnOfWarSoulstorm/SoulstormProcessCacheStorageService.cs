using System;

namespace LantaDor.Games.DawnOfWarSoulstorm
{
	/// <summary>
	/// Process-wide singleton holding the handle and module base addresses of the game process
	/// being read. FogDisabled is its only publicly settable member.
	/// </summary>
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

		protected virtual void Dispose(bool disposing)
		{
			// The handle is closed at most once, whether through Dispose or the finalizer.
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
