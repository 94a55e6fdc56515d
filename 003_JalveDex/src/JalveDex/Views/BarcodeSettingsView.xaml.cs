namespace JalveDex.Views;

public partial class BarcodeSettingsView : ContentView
{
    public BarcodeSettingsView()
    {
        InitializeComponent();
    }
}
