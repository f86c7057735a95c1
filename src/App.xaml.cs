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
            MainWindow = new MainWindow { DataContext = ActivatorUtilities.CreateInstance<MainViewModel>(Program.RootServiceProvider) };
            MainWindow.Show();
        }

        /// <summary>
        /// Stores the language and shows the open windows in it: "Russian", "Spanish", or
        /// anything else for English.
        /// </summary>
        public static void SetLanguage(string lang)
        {
            Options.Lang = lang;
            ResourceService.SetLanguage(lang);
            LocExtension.Refresh();
        }
    }
}
