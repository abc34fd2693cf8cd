/*
 * Stand-in for the AutoUpdater.NET library, which the package registry does not serve. It holds
 * only the members UpdateChecker and TrayApplication use: it reads an XML feed
 * (<item><version/><url/></item>) over http(s) or from a file URI, compares the feed's version with
 * the installed one, and downloads and starts the update.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

public class UpdateInfoEventArgs : EventArgs
{
    public bool IsUpdateAvailable { get; set; }

    public string? CurrentVersion { get; set; }

    public Version? InstalledVersion { get; set; }

    public string? DownloadURL { get; set; }
}

public static class AutoUpdater
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Null when the feed could not be reached; a feed that cannot be parsed throws.
    /// </summary>
    public static async Task<UpdateInfoEventArgs?> CheckAsync(string feed, Version installed, CancellationToken cancellationToken)
    {
        byte[] data;
        try
        {
            data = await ReadAsync(new Uri(feed), cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            return null;
        }

        using MemoryStream stream = new(data);
        XElement item = XDocument.Load(stream).Root!;
        string version = (string?)item.Element("version") ?? throw new InvalidDataException("The feed has no version.");
        return new UpdateInfoEventArgs
        {
            CurrentVersion = version,
            InstalledVersion = installed,
            DownloadURL = (string?)item.Element("url"),
            IsUpdateAvailable = Normalize(Version.Parse(version)) > Normalize(installed)
        };
    }

    /// <summary>
    /// Downloads the update into the temp folder and starts it; false when the feed named none.
    /// </summary>
    public static bool DownloadUpdate(UpdateInfoEventArgs args)
    {
        if (string.IsNullOrEmpty(args.DownloadURL)) return false;
        Uri source = new(args.DownloadURL);
        string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(source.LocalPath));
        File.WriteAllBytes(path, ReadAsync(source, CancellationToken.None).GetAwaiter().GetResult());
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return true;
    }

    private static async Task<byte[]> ReadAsync(Uri uri, CancellationToken cancellationToken)
    {
        return uri.IsFile
            ? await File.ReadAllBytesAsync(uri.LocalPath, cancellationToken)
            : await Client.GetByteArrayAsync(uri, cancellationToken);
    }

    private static Version Normalize(Version version)
    {
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }
}
