/*
 * Code-behind for the error-fix window; it only loads its XAML.
 */
using System.Windows;

namespace LantaDor.Views
{
    public partial class ErrorFixWindow : Window
    {
        public ErrorFixWindow()
        {
            InitializeComponent();
        }
    }
}
