/*
 * Update checks against the feed named in the update-feed.txt preference, through AutoUpdater.
 */
using AutoUpdaterDotNET;
using System.IO;

internal static class UpdateChecker
{
    private static readonly Version InstalledVersion = typeof(UpdateChecker).Assembly.GetName().Version!;

    /// <summary>
    /// Null when no feed is set or it gave no answer.
    /// </summary>
    internal static async Task<UpdateInfoEventArgs?> CheckAsync(CancellationToken cancellationToken)
    {
        string path = FMEasyMode.Settings.ReadPreference("update-feed.txt");
        if (!File.Exists(path)) return null;
        string feed = (await File.ReadAllTextAsync(path, cancellationToken)).Trim();
        return await AutoUpdater.CheckAsync(feed, InstalledVersion, cancellationToken);
    }

    /// <summary>
    /// True when the update has been started and the program should exit.
    /// </summary>
    internal static bool StartUpdate(UpdateInfoEventArgs info) => AutoUpdater.DownloadUpdate(info);

    internal static string VersionText() => Localizer.Translate("Version", InstalledVersion.ToString(3));
}
