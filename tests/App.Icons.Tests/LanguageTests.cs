public class LanguageTests
{
    [Fact]
    public void MessageKeyFormatsItsArgumentsAndAKeyWithoutTextShowsTheKey()
    {
        Localizer.SelectLanguage(Localizer.Languages[0]);

        Assert.Equal("Enter a whole number from 5 to 3600.", new MessageKey("IntervalInvalid", new object[] { 5, 3600 }).Text());
        Assert.Equal("NoSuchKey", ((MessageKey)"NoSuchKey").Text());
    }

    [Fact]
    public void SwitchIsSavedAndABrokenLanguageFileFallsBackToEnglish()
    {
        LanguageOption german = Localizer.Languages.Single(option => option.Code == "de");
        Assert.True(Localizer.SelectLanguage(german));
        Assert.Equal("Heilen", Localizer.Translate("Heal"));
        Localizer.SelectLanguage(Localizer.Languages[0]);
        File.WriteAllText(Path.Combine(FMEasyMode.Settings.Folder, "language"), "de");
        Localizer.LoadSavedLanguage();
        Assert.Equal("de", Localizer.CurrentLanguage().Code);

        string path = Path.Combine(AppContext.BaseDirectory, "Languages", "de.json");
        string text = File.ReadAllText(path);
        try
        {
            File.WriteAllText(path, "{ broken");
            Assert.False(Localizer.SelectLanguage(german));
            Assert.Equal("en", Localizer.CurrentLanguage().Code);
            Assert.Equal("Heal", Localizer.Translate("Heal"));
        }
        finally
        {
            File.WriteAllText(path, text);
        }
    }
}
