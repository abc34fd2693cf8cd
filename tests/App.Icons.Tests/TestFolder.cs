using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the program's data folder at a fresh temp folder before any test runs.
/// </summary>
internal static class TestFolder
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        string root = Path.Combine(Path.GetTempPath(), "app-icons-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", root);
        Directory.CreateDirectory(FMEasyMode.Settings.Folder);
    }

    internal static void WritePreference(string name, string text)
    {
        File.WriteAllText(Path.Combine(FMEasyMode.Settings.Folder, name), text);
    }
}
