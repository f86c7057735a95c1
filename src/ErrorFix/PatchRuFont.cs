/*
 * Checks whether the font files are in place under the game folder and installs them through the
 * mod installer as the fix. Once the check passes, the fix name becomes ReInstall.
 */
using Serilog;
using System.IO;
using System.Threading.Tasks;
using LantaDor.Mods;

namespace LantaDor.ErrorFix
{
	internal class PatchRuFont : ErrorFixBase
	{
		private string currentPath;

		private IModInstaller modInstaller;

		public override string FixName
		{
			get
			{
				if (base.State != ErrorState.Done)
				{
					return "Install";
				}
				return "ReInstall";
			}
		}

		protected override ErrorLevel ErrorLevelIfFailed => ErrorLevel.Warning;

		public PatchRuFont(string currentPath, IModInstaller modInstaller)
		{
			this.modInstaller = modInstaller;
			this.currentPath = currentPath;
			base.Name = "RussianFonts";
		}

		public override async Task<bool> FixError()
		{
			await modInstaller.Install();
			return await UpdateStatus();
		}

		public override async Task<bool> Update()
		{
			// Passes if either locale folder exists or EnginLoc.sga differs in size from the fixed
			// byte count. If neither folder exists and the file is absent, reading its length
			// throws, and UpdateStatus records Failed.
			return await Task.Run(() => Directory.Exists(currentPath + "\\Engine\\Locale\\Russian") || Directory.Exists(currentPath + "\\Engine\\Locale\\English\\data") || new FileInfo(currentPath + "\\Engine\\Locale\\English\\EnginLoc.sga").Length != 2820217);
		}
	}
}
