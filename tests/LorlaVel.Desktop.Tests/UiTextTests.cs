/*
 * Switches the process-wide UiText language to German and checks a German string. The finally
 * block restores English so that the other UiText collection tests still see English text.
 */
using LorlaVel.Desktop.Localization;

namespace LorlaVel.Desktop.Tests;

[Collection(nameof(UiText))]
public sealed class UiTextTests
{
    [Fact]
    public void TheChosenLanguageSelectsItsStrings()
    {
        try
        {
            UiText.SetLanguage("de");
            Assert.Equal("Kopiert", UiText.Get("Copied"));
        }
        finally
        {
            UiText.SetLanguage("en");
        }
        // After the restore the English string is returned again.
        Assert.Equal("Copied", UiText.Get("Copied"));
    }
}
