/*
 * Checks a patch through an IModInstaller and installs it as the fix; a failed check is an Error.
 */
using System.Threading.Tasks;
using LantaDor.Mods;

namespace LantaDor.ErrorFix
{
	internal class ErrorFixPatch12 : ErrorFixBase
	{
		private IModInstaller patcher;

		private bool verifySlow;

		public override string FixName
		{
			get
			{
				if (base.State != ErrorState.Done)
				{
					return "Install";
				}
				return null;
			}
		}

		protected override ErrorLevel ErrorLevelIfFailed => ErrorLevel.Error;

		public ErrorFixPatch12(IModInstaller modInstaller, bool verifySlow = true)
		{
			this.verifySlow = verifySlow;
			patcher = modInstaller;
			base.Name = "CheckPatch12";
		}

		public override async Task<bool> FixError()
		{
			await patcher.Install();
			// The check is run again after Install, so the result comes from the check and not
			// from Install finishing.
			return await UpdateStatus();
		}

		public override async Task<bool> Update()
		{
			// VerifySlow is used by default; passing verifySlow as false switches to VerifyFast.
			return (!verifySlow) ? (await patcher.VerifyFast()) : (await patcher.VerifySlow());
		}
	}
}
