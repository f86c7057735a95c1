using System.Windows;
using LantaDor.ViewModels;
using LantaDor.Views;
using Microsoft.Extensions.DependencyInjection;

namespace LantaDor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ResourceService.SetLanguage(Options.Lang);
            ShowMainWindow(ActivatorUtilities.CreateInstance<MainViewModel>(Program.RootServiceProvider));
        }

        /// <summary>
        /// Stores the language and opens the main window again in it: "Russian", "Spanish", or
        /// anything else for English.
        /// </summary>
        public static void SetLanguage(string lang)
        {
            Options.Lang = lang;
            ResourceService.SetLanguage(lang);

            var oldWindow = Current.MainWindow;
            ShowMainWindow(oldWindow?.DataContext);
            oldWindow?.Close();
        }

        private static void ShowMainWindow(object viewModel)
        {
            var window = new MainWindow { DataContext = viewModel };
            Current.MainWindow = window;
            window.Show();
        }
    }
}
