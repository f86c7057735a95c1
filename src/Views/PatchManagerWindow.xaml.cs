/*
 * Code-behind for the patch manager window; it only loads its XAML.
 */
using System.Windows;

namespace LantaDor.Views
{
    public partial class PatchManagerWindow : Window
    {
        public PatchManagerWindow()
        {
            InitializeComponent();
        }
    }
}
