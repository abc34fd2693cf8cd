/*
 * One poll result: the status text key, the game module, a detail line, whether it is an error,
 * whether the game is attached, whether the module's time has expired, and a notification to show.
 */
internal sealed class StatusReport(MessageKey status, ModuleKey? module, MessageKey? detail, bool error, bool attached, bool expired, MessageKey? notification)
{
    public MessageKey Status { get; } = status;

    public bool IsError() => error;

    public ModuleKey? Module() => module;

    public bool IsAttached() => attached;

    public bool IsExpired() => expired;

    public MessageKey? Notification() => notification;

    public MessageKey? Detail() => detail;
}

/// <summary>
/// A game edition the poller watches, named after its process.
/// </summary>
internal readonly record struct ModuleKey(string Name);

/// <summary>
/// Disabled, the default, is the mode of a program without a stored licence.
/// </summary>
internal enum DisplayMode
{
    Disabled,
    Starting,
    Active,
    Unsupported,
    Estimated
}
