using JalveDex.CustomViews;
using JalveDex.Models;
using JalveDex.Services;
using JalveDex.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Xunit;

namespace JalveDex.Tests;

/// <summary>The designer page from the app's container, built from MainPage.xaml.</summary>
[Collection("App")]
public class MainPageTests
{
    [Fact]
    public void MainPageLoadsItsXamlAndTheToolbarAddsText()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        var page = services.GetRequiredService<MainPage>();
        page.SendAppearing();
        // OnAppearing ends by giving the units picker its command
        Assert.True(SpinWait.SpinUntil(() => page.FindByName<PickerPopup>("UnitsPicker").ItemTappedCommand != null, 5000));
        Assert.IsType<AbsoluteLayout>(page.FindByName<Border>("LabelCanvas").Content);

        var labels = services.GetRequiredService<ILabelService>();
        var before = labels.CurrentLabel!.Objects.Count;
        page.FindByName<Button>("btnAddText").SendClicked();

        Assert.IsType<TextLabelObject>(Assert.Single(labels.CurrentLabel.Objects.Skip(before)));
        Assert.True(page.FindByName<VerticalStackLayout>("TextPropertiesPanel").IsVisible);
    }
}
