/*
 * Binds one export of Microsoft.WindowsAppRuntime.dll by exact name; it takes no arguments and
 * returns an int.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Loads the Windows App SDK framework packages.
/// </summary>
internal static class WindowsAppRuntimeLoader
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
