// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
namespace Foundation;

/// <summary>A URL, kept as the string it was made from.</summary>
public class NSUrl : NSObject
{
    public NSUrl(string urlString) => AbsoluteString = urlString ?? throw new ArgumentNullException(nameof(urlString));

    /// <summary>A file:// URL for a local path.</summary>
    public static NSUrl FromFilename(string path) => new(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);

    public string? AbsoluteString { get; }

    /// <summary>The path part: the local path for file URLs.</summary>
    public string? Path
    {
        get
        {
            if (!Uri.TryCreate(AbsoluteString, UriKind.Absolute, out var uri)) return null;
            return uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath);
        }
    }

    internal string? Scheme =>
        Uri.TryCreate(AbsoluteString, UriKind.Absolute, out var uri) ? uri.Scheme : null;

    public override string Description => AbsoluteString ?? "";

    public override bool Equals(object? obj) => obj is NSUrl other && other.AbsoluteString == AbsoluteString;

    public override int GetHashCode() => AbsoluteString?.GetHashCode() ?? 0;
}

/// <summary>A request to load a URL.</summary>
public class NSUrlRequest : NSObject
{
    public NSUrlRequest(NSUrl url) => Url = url;

    public NSUrl Url { get; }

    public override string Description => $"<NSUrlRequest {Url.AbsoluteString}>";
}
