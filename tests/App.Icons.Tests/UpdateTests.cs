public class UpdateTests
{
    private static async Task<AutoUpdaterDotNET.UpdateInfoEventArgs?> CheckFeed(string? content)
    {
        string feed = Path.Combine(FMEasyMode.Settings.Folder, "update.xml");
        File.Delete(feed);
        if (content is not null) File.WriteAllText(feed, content);
        TestFolder.WritePreference("update-feed.txt", new Uri(feed).AbsoluteUri);
        return await UpdateChecker.CheckAsync(CancellationToken.None);
    }

    private static string Feed(string version) => $"<item><version>{version}</version><url>https://localhost/setup.exe</url></item>";

    [Fact]
    public async Task HigherVersionIsAnUpdateAndTheSameVersionIsNot()
    {
        string installed = typeof(UpdateChecker).Assembly.GetName().Version!.ToString();

        Assert.True((await CheckFeed(Feed("99.0")))!.IsUpdateAvailable);
        Assert.False((await CheckFeed(Feed(installed)))!.IsUpdateAvailable);
    }

    [Fact]
    public async Task FeedThatCannotBeReachedOrReadGivesNoUpdate()
    {
        Assert.Null(await CheckFeed(null));
        await Assert.ThrowsAnyAsync<Exception>(() => CheckFeed("<item><version>"));
    }
}
