namespace Torveto.Services.Providers;

public static class SimpleLocalProvider
{
    /// <summary>
    /// The text on one line, its whitespace collapsed; longer than maxLength, it is cut to
    /// maxLength characters ending in "…".
    /// </summary>
    public static string Abstract(string text, int maxLength)
    {
        var flat = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return flat.Length <= maxLength ? flat : flat[..(maxLength - 1)] + "…";
    }
}
