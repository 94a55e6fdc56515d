/*
 * Shell page whose constructor builds its XAML-declared content through InitializeComponent.
 */
using Microsoft.Maui.Controls;

namespace JalveDex
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
