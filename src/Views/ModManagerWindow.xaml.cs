/*
 * Code-behind for the mod manager window; it only loads its XAML.
 */
using System.Windows;

namespace LantaDor.Views
{
    public partial class ModManagerWindow : Window
    {
        public ModManagerWindow()
        {
            InitializeComponent();
        }
    }
}
