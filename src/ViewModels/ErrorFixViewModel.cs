using System;
using System.Threading.Tasks;
using Communication;
using LantaDor.ErrorFix;
using LantaDor.Models;
using Serilog;

namespace LantaDor.ViewModels
{
    /// <summary>
    /// Common errors: the game still running, and a missing or damaged patch 1.2.
    /// </summary>
    public class ErrorFixViewModel : ErrorFixListViewModel
    {
        public ErrorFixViewModel() : base(
            new ErrorFixGameIsRunning("Soulstorm", "Soulstorm"),
            new ErrorFixPatch12(new GuiModInstaller(Constants.Patch12ModIdentifier, Config.patch12Folder) { showSuccessMsg = false }))
        {
        }

        /// <summary>Starts the checks in the background; the returned task is done when every row is in.</summary>
        public ProgressTaskModel InitAsync()
        {
            var progress = new ProgressTaskModel(0, "", "ErrorsFixing");
            Task.Run(async () =>
            {
                try
                {
                    await CheckAll(progress);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error while checking for errors");
                }
                finally
                {
                    progress.Done = true;
                }
            });
            return progress;
        }
    }
}
