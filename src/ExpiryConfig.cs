/*
 * The game modules the poller knows, each with the last date it is served without a licence.
 */
internal static class ExpiryConfig
{
    internal static readonly MessageKey ExpiryNotice = (MessageKey)"ExpiryNotice";

    internal static readonly IReadOnlyDictionary<ModuleKey, DateOnly> Modules = new Dictionary<ModuleKey, DateOnly>
    {
        [new ModuleKey("game")] = new DateOnly(2027, 6, 30)
    };
}
