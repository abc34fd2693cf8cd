public class SettingsTests
{
    private static readonly string FilePath = Path.Combine(FMEasyMode.Settings.Folder, "settings.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        FMEasyMode.Settings saved = new(120, false, true, false, true);
        saved.Save();

        Assert.Equal((saved, (string?)null), FMEasyMode.Settings.Load());
    }

    [Fact]
    public void MissingOrBrokenFileGivesTheDefaults()
    {
        File.Delete(FilePath);
        Assert.Equal((new FMEasyMode.Settings(), (string?)null), FMEasyMode.Settings.Load());

        File.WriteAllText(FilePath, "{ \"IntervalSeconds\": ");
        Assert.Equal((new FMEasyMode.Settings(), (string?)"SettingsLoadFailed"), FMEasyMode.Settings.Load());
    }
}
