using LorlaVel.Desktop.Localization;

namespace LorlaVel.Desktop.Tests;

[Collection(nameof(UiText))]
public sealed class UiTextTests
{
    [Fact]
    public void TheChosenLanguageSelectsItsStrings()
    {
        UiText.SetLanguage("en");
        Assert.Equal("Copied", UiText.Get("Copied"));
    }
}
