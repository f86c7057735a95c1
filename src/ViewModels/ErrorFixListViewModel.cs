using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using LantaDor.ErrorFix;
using LantaDor.Models;
using Serilog;

namespace LantaDor.ViewModels
{
    /// <summary>
    /// A list of checks, one row each, with a command that runs a row's fix and refreshes it.
    /// </summary>
    public abstract class ErrorFixListViewModel
    {
        private readonly ErrorFixBase[] _fixes;

        public ObservableCollection<ErrorFixModel> Rows { get; } = new ObservableCollection<ErrorFixModel>();

        public ICommand FixCommand { get; }

        protected ErrorFixListViewModel(params ErrorFixBase[] fixes)
        {
            _fixes = fixes;
            FixCommand = new CommandButton(Fix);
        }

        /// <summary>Checks each fix in turn and adds its row; progress follows the checks.</summary>
        protected async Task CheckAll(ProgressTaskModel progress)
        {
            for (int i = 0; i < _fixes.Length; i++)
            {
                progress.Operation = ResourceService.GetString(_fixes[i].Name);
                await _fixes[i].UpdateStatus();
                Rows.Add(new ErrorFixModel(_fixes[i]));
                progress.Progress = (i + 1) / (float)_fixes.Length;
            }
        }

        private async void Fix(object row)
        {
            var index = Rows.IndexOf((ErrorFixModel)row);
            try
            {
                await _fixes[index].FixError();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while fixing {fix}", _fixes[index].Name);
            }
            Rows[index] = new ErrorFixModel(_fixes[index]);
        }
    }
}
