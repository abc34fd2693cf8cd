using System.Diagnostics;

public class StatusPollerTests
{
    private static readonly DateOnly Today = new(2027, 1, 10);
    private static readonly ModuleKey Running = new(Process.GetCurrentProcess().ProcessName);
    private static readonly FMEasyMode.Settings NoActions = new(30, false, false, false, false);

    private static StatusReport Poll(ModuleKey module, DateOnly last, FMEasyMode.Settings settings, DisplayMode mode)
    {
        using StatusPoller poller = new(new Dictionary<ModuleKey, DateOnly> { [module] = last }, () => Today);
        return poller.Poll(() => settings, () => mode, CancellationToken.None);
    }

    [Fact]
    public void NoGameRunningIsAPlainStatus()
    {
        StatusReport report = Poll(new ModuleKey("no-such-game-process"), Today, new FMEasyMode.Settings(), DisplayMode.Disabled);

        Assert.False(report.IsError());
        Assert.False(report.IsAttached());
        Assert.Null(report.Module());
    }

    [Fact]
    public void WithAllActionsOffNothingIsActedOn()
    {
        StatusReport report = Poll(Running, Today.AddYears(1), NoActions, DisplayMode.Disabled);

        Assert.Equal("ActionsOff", report.Status.Key());
        Assert.False(report.IsError());
        Assert.Null(report.Detail());
        Assert.Null(report.Notification());
    }

    [Fact]
    public void ExpiredModuleIsReportedUnlessTheModeIsActive()
    {
        StatusReport disabled = Poll(Running, Today.AddDays(-1), NoActions, DisplayMode.Disabled);
        Assert.True(disabled.IsExpired());
        Assert.Equal(Running, disabled.Module());

        Assert.False(Poll(Running, Today.AddDays(-1), NoActions, DisplayMode.Active).IsExpired());
        Assert.False(Poll(Running, Today, NoActions, DisplayMode.Disabled).IsExpired());
    }
}
