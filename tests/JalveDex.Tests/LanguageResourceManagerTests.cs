/*
 * Checks, through the app's service container, that the shared print text follows the language
 * setting.
 */
using JalveDex.Core;
using JalveDex.Models;
using JalveDex.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JalveDex.Tests
{
    public class LanguageResourceManagerTests
    {
        [Fact]
        public void TextsFollowTheLanguageSetting()
        {
            // Builds the app only if no earlier test has, so the static Services container exists.
            if (MauiProgram.Services is null)
                MauiProgram.CreateMauiApp();
            var settings = MauiProgram.Services!.GetRequiredService<SettingService>();
            // English is restored in finally, so a failed assertion does not leave German texts
            // for later tests.
            try
            {
                settings.Language = Language.German;
                Assert.Equal("Drucken", LanguageResourceManager.LBL_PRINT);
                settings.Language = Language.English;
                Assert.Equal("Print", LanguageResourceManager.LBL_PRINT);
            }
            finally
            {
                settings.Language = Language.English;
            }
        }
    }
}
