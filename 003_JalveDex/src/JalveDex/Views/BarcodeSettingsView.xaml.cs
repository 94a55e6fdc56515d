using JalveDex.Managers;
using JalveDex.Models;
using JalveDex.Services;
using Microsoft.Maui.Graphics;
using System.CodeDom.Compiler;

namespace JalveDex.Views;

public partial class BarcodeSettingsView : ContentView
{
    public BarcodeSettingsView()
    {
        InitializeComponent();
    }
}
