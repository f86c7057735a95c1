/*
 * Toggles a camera mod. When the installer's VerifySlow check passes, the fix uninstalls the mod;
 * otherwise it installs the mod content and turns the 3D camera on in Local.ini. Each fix ends
 * with UpdateStatus, so State and FixName follow the new result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using System.Text.RegularExpressions;
using LantaDor.Mods;

namespace LantaDor.ErrorFix
{
	internal class PatchCameraMod : ErrorFixBase
	{
		private readonly string _currentPath;

		private readonly IModInstaller _modInstaller;

		private readonly ModContentInstallerDependOnVerify _modContentInstaller;

		/// <summary>
		/// Confirmation text handed to InstallModContentAfterVerify.
		/// </summary>
		private readonly string _messageBoxMainText = ResourceService.GetString("DetectedUserCameraModFilesReinstallConfirm");

		public override string FixName
		{
			get
			{
				if (base.State != ErrorState.Done)
				{
					return "Install";
				}
				return "UnInstall";
			}
		}

		protected override ErrorLevel ErrorLevelIfFailed => ErrorLevel.Warning;

		public PatchCameraMod(string currentPath, IModInstaller modInstaller)
		{
			_modInstaller = modInstaller;
			_currentPath = currentPath;
			_modContentInstaller = new ModContentInstallerDependOnVerify(modInstaller);
			base.Name = "ImprovedCamera";
		}

		public override async Task<bool> FixError()
		{
			if (base.State == ErrorState.Done)
			{
				await _modInstaller.Uninstall();
			}
			else
			{
				await _modContentInstaller.InstallModContentAfterVerify(_messageBoxMainText);
				// Runs only after the content install returns. If editing Local.ini throws,
				// FixError throws too and UpdateStatus is not reached.
				Enable3Dcamera();
			}
			return await UpdateStatus();
		}

		public override async Task<bool> Update()
		{
			return await _modInstaller.VerifySlow();
		}

		private void Enable3Dcamera()
		{
			try
			{
				string localFilePath = _currentPath + "\\Local.ini";
				string text = File.ReadAllText(localFilePath);
				// Only one digit after the key is replaced: cameradetail=0 becomes cameradetail=1,
				// and cameradetail=12 stays cameradetail=12. The match is case sensitive, and a
				// file without the key is written back unchanged.
				text = Regex.Replace(text, "cameradetail=\\d", "cameradetail=1");
				File.WriteAllText(localFilePath, text);
			}
			catch (Exception e)
			{
				Log.Error(e, "error while editing Local.ini file to set 3D camera settings in ON position");
				// Rethrown after logging so the caller sees the failure.
				throw;
			}
		}
	}
}
