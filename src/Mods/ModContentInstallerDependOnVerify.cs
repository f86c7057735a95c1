/*
 * Runs the mod installer depending on its verification results, and asks the user before
 * installing when the fast and slow verification counts disagree.
 */
using Serilog;
using System.Threading.Tasks;
using System.Windows;

namespace LantaDor.Mods
{
    class ModContentInstallerDependOnVerify
    {
        private readonly IModInstaller _modInstaller;

        public ModContentInstallerDependOnVerify(IModInstaller modInstaller)
        {
            _modInstaller = modInstaller;
        }

        public async Task InstallModContentAfterVerify(string messageBoxText)
        {
            int fastVerifyCount = await _modInstaller.VerifyFastCount();
            int slowVerifyCount = await _modInstaller.VerifySlowCount();
            // If VerifyFast reports false and the counts are equal, the mod installs without
            // asking; if VerifyFast reports true and the counts are equal, nothing happens.
            if (!await _modInstaller.VerifyFast() && fastVerifyCount == slowVerifyCount)
            {
                await _modInstaller.Install();
                return;
            }
            
            if (fastVerifyCount != slowVerifyCount)
            {
                // messageBoxText is a resource key, not display text; the dialog title comes from
                // the OverwriteConfirm resource.
                var messageBoxTextStr = ResourceService.GetString(messageBoxText);
                var messageBoxTitle = ResourceService.GetString("OverwriteConfirm");
                if (MessageBox.Show(messageBoxTextStr, messageBoxTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    await _modInstaller.Install();
                }
            }
        }
    }
}
