/*
 * Checks that none of the named game processes is running and offers to close them, with Warning
 * as the level while some are.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace LantaDor.ErrorFix
{
	public class ErrorFixGameIsRunning : ErrorFixBase
	{
		private string[] _gameProcName;

		/// <summary>
		/// Queried anew on each read, so every use sees the processes alive at that moment.
		/// </summary>
		private Process[] GameProcesses => (from x in _gameProcName
			from process in Process.GetProcessesByName(x)
			select process).ToArray();

		public override string FixName
		{
			get
			{
				// Once the state is Done there is nothing to close, so no fix name is offered.
				if (base.State != ErrorState.Done)
				{
					return "Close";
				}
				return null;
			}
		}

		protected override ErrorLevel ErrorLevelIfFailed => ErrorLevel.Warning;

		public ErrorFixGameIsRunning(string gameName, params string[] gameProcNames)
		{
			_gameProcName = gameProcNames;
			base.Name = "GameIsAlreadyRunning";
		}

		public override async Task<bool> FixError()
		{
			return await Task.Run(delegate
			{
				Process[] gameProcesses = GameProcesses;
				// A failed Kill is ignored so the remaining processes still get killed.
				foreach (Process process in gameProcesses)
				{
					try
					{
						process.Kill();
					}
					catch
					{
					}
				}
				// Re-queried after the kills; each survivor gets up to one second to exit before
				// the status is refreshed.
				Process[] remainingProcesses = GameProcesses;
				foreach (Process remainingProcess in remainingProcesses)
				{
					try
					{
						remainingProcess.WaitForExit(1000);
					}
					catch
					{
					}
				}
				return UpdateStatus();
			});
		}

		public override async Task<bool> Update()
		{
			return await Task.Run(() => GameProcesses.Length == 0);
		}
	}
}
