/*
 * Code-behind for the settings window; it only loads its XAML.
 */
using System.Windows;

namespace LantaDor.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }
    }
}
