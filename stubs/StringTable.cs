/*
 * Stand-in for the program's hidden string table, whose texts are not available. It returns a
 * stable token made from the id alone: a pack URI of this application, so the tray icon shipped
 * at that path loads, and the same tokens serve as mutex, event, argument and message keys.
 */
internal static class StringTable
{
    internal static string fb(int id) => "pack://application:,,,/fb/" + id;
}
