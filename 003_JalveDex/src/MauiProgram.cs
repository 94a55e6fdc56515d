/*
 * Builds the MAUI app by registering fonts, app services, one license manager and the pages with
 * their view models. It then stores the built provider in Services for App to resolve pages from.
 * Services is set only after Build, so App.CreateWindow works only once CreateMauiApp has
 * returned.
 */
using BriveRen.Client.Models;
using CommunityToolkit.Maui;
using JalveDex.Services;
using JalveDex.ViewModels;
using JalveDex.Views;

namespace JalveDex;

public static class MauiProgram
{
    public static IServiceProvider Services { get; private set; }

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("Prompt-Regular.ttf", "PromptRegular");
                fonts.AddFont("Prompt-SemiBold.ttf", "PromptSemiBold");
            });

        builder.Services.AddSingleton<IBarcodeGeneratorService, BarcodeGeneratorService>();
        builder.Services.AddSingleton<ILabelService, LabelService>();
        builder.Services.AddSingleton<ILabelSizeService, LabelSizeService>();
        builder.Services.AddSingleton<IFileService, FileService>();
        builder.Services.AddSingleton<TemplateService>();
        // The interface resolves to the same TemplateService instance as the concrete
        // registration, so both share one object. PrintService below is registered the same way.
        builder.Services.AddSingleton<ITemplateService>(sp => sp.GetRequiredService<TemplateService>());
        builder.Services.AddSingleton<PrintService>();
        builder.Services.AddSingleton<IPrintService>(sp => sp.GetRequiredService<PrintService>());
        builder.Services.AddSingleton<ZohoAnalyticsService>();
        builder.Services.AddSingleton<SettingService>();
        // This is registered as ILicenseManager, the return type of Create. JALVEDEX_LICENSE_URL
        // overrides the built-in server URL, and AppId also names the license-file folder.
        builder.Services.AddSingleton(sp => BriveRen.Client.Services.LicenseService.Create(new LicenseManagerOptions
        {
            ServerUrl = Environment.GetEnvironmentVariable("JALVEDEX_LICENSE_URL") ?? "https://license-api.example/mvp1/license",
            AppId = "JalveDex Printer"
        }));
        // This is a different LicenseService: BriveRen.Client.Services is not imported here, and
        // that static class could not be a type argument.
        builder.Services.AddSingleton<LicenseService>();

        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<MainPage>();
        // Welcome and template pages and their view models are transient, so each resolve builds
        // new ones, while MainPage and MainViewModel are single instances.
        builder.Services.AddTransient<WelcomeViewModel>();
        builder.Services.AddTransient<WelcomePage>();
        builder.Services.AddTransient<TemplateSelectionViewModel>();
        builder.Services.AddTransient<TemplateSelectionPage>();

        var app = builder.Build();
        Services = app.Services;
        return app;
    }
}
