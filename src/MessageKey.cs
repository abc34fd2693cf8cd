/*
 * A language-file key with optional format arguments; Text() gives its text in the current language.
 */
internal sealed class MessageKey
{
    private readonly string key;
    private readonly object[] args;

    public MessageKey(string key, object[] args)
    {
        this.key = key;
        this.args = args;
    }

    public static explicit operator MessageKey(string key) => new(key, Array.Empty<object>());

    public string Text() => Localizer.Translate(key, args);

    public string Key() => key;
}
