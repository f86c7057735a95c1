/*
 * Code-behind for the instruction window; it only loads its XAML.
 */
using System.Windows;

namespace LantaDor.Views
{
    public partial class InstructionWindow : Window
    {
        public InstructionWindow()
        {
            InitializeComponent();
        }
    }
}
