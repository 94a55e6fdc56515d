/*
 * MAUI application whose window wraps a WelcomePage in a NavigationPage; the page comes from
 * MauiProgram.Services, and each call gets a new transient instance.
 */
using JalveDex.Views;

namespace JalveDex;

public partial class App : Application
{
    public static bool AppIsMinimized;

    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new NavigationPage(MauiProgram.Services.GetRequiredService<WelcomePage>()));
    }
}
