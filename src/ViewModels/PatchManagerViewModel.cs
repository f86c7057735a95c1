/*
 * Checks the optional patches of one game folder and lists them as fixable rows. Each patch gets
 * its own installer on that folder, and Create is the only way to build one.
 */
using System.Threading.Tasks;
using Communication;
using LantaDor.ErrorFix;
using LantaDor.Models;

namespace LantaDor.ViewModels
{
    /// <summary>
    /// The optional patches of a game folder: camera, weather remover and Russian fonts.
    /// </summary>
    public class PatchManagerViewModel : ErrorFixListViewModel
    {
        private PatchManagerViewModel(string path) : base(
            new PatchCameraMod(path, new GuiModInstaller(Constants.CameraModIdentifier, path)),
            new PatchWeatherRemoverMod(new GuiModInstaller(Constants.WeatherRemoverModIdentifier, path)),
            new PatchRuFont(path, new GuiModInstaller(Constants.RuFontModIdentifier, path)))
        {
        }

        public static async Task<PatchManagerViewModel> Create(string path)
        {
            var viewModel = new PatchManagerViewModel(path);
            // The rows are filled before Create returns, but this progress object is not handed
            // on, so what it records is discarded.
            await viewModel.CheckAll(new ProgressTaskModel());
            return viewModel;
        }
    }
}
