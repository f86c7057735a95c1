/*
 * Toggles the weather remover mod. When VerifySlow passes, the fix uninstalls the mod; otherwise
 * the content is installed through the confirmation step. The status is refreshed after either
 * path.
 */
using System.Threading.Tasks;
using LantaDor.Mods;

namespace LantaDor.ErrorFix
{
	internal class PatchWeatherRemoverMod : ErrorFixBase
	{
		private readonly IModInstaller _modInstaller;

		private readonly ModContentInstallerDependOnVerify _modContentInstaller;

		private readonly string _messageBoxMainText = ResourceService.GetString("DetectedUserWeatherModFilesReinstallConfirm");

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

		public PatchWeatherRemoverMod(IModInstaller modInstaller)
		{
			_modInstaller = modInstaller;
			_modContentInstaller = new ModContentInstallerDependOnVerify(modInstaller);
			base.Name = "WeatherRemover";
		}

		public override async Task<bool> FixError()
		{
			if (base.State == ErrorState.Done)
			{
				await _modInstaller.Uninstall();
			}
			else
			{
				// The resource text is passed as the confirmation message for
				// InstallModContentAfterVerify.
				await _modContentInstaller.InstallModContentAfterVerify(_messageBoxMainText);
			}
			return await UpdateStatus();
		}

		public override async Task<bool> Update()
		{
			return await _modInstaller.VerifySlow();
		}
	}
}
