public class LanguageTests
{
    [Fact]
    public void MessageKeyFormatsItsArgumentsAndAKeyWithoutTextShowsTheKey()
    {
        Localizer.xr(Localizer.ki[0]);

        Assert.Equal("Enter a whole number from 5 to 3600.", new MessageKey("IntervalInvalid", new object[] { 5, 3600 }).Text());
        Assert.Equal("NoSuchKey", ((MessageKey)"NoSuchKey").Text());
    }

    [Fact]
    public void SwitchIsSavedAndABrokenLanguageFileFallsBackToEnglish()
    {
        LanguageOption german = Localizer.ki.Single(option => option.Code == "de");
        Assert.True(Localizer.xr(german));
        Assert.Equal("Heilen", Localizer.km("Heal"));
        Localizer.xr(Localizer.ki[0]);
        File.WriteAllText(Path.Combine(FMEasyMode.Settings.Folder, "language"), "de");
        Localizer.xp();
        Assert.Equal("de", Localizer.km().Code);

        string path = Path.Combine(AppContext.BaseDirectory, "Languages", "de.json");
        string text = File.ReadAllText(path);
        try
        {
            File.WriteAllText(path, "{ broken");
            Assert.False(Localizer.xr(german));
            Assert.Equal("en", Localizer.km().Code);
            Assert.Equal("Heal", Localizer.km("Heal"));
        }
        finally
        {
            File.WriteAllText(path, text);
        }
    }
}
