// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
namespace Foundation;

/// <summary>An error: a domain, a code and a human-readable description.</summary>
public class NSError : NSObject
{
    internal static readonly NSString LocalizedDescriptionKey = new("NSLocalizedDescription");

    public NSError(NSString domain, nint code)
        : this(domain, code, null)
    {
    }

    public NSError(NSString domain, nint code, NSDictionary? userInfo)
    {
        Domain = domain.Description;
        Code = code;
        UserInfo = userInfo ?? new NSDictionary();
    }

    /// <summary>Makes an error whose LocalizedDescription is the given text.</summary>
    internal static NSError Make(string domain, nint code, string description) =>
        new(new NSString(domain), code, NSDictionary.FromObjectAndKey(new NSString(description), LocalizedDescriptionKey));

    public string Domain { get; }

    public nint Code { get; }

    internal NSDictionary UserInfo { get; }

    public string LocalizedDescription =>
        UserInfo.TryGetValue(LocalizedDescriptionKey, out var text) && text is not null
            ? text.Description
            : $"The operation couldn’t be completed. ({Domain} error {Code}.)";

    public override string Description => $"Error Domain={Domain} Code={Code} \"{LocalizedDescription}\"";
}
