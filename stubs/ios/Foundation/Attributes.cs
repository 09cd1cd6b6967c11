// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
namespace Foundation;

/// <summary>Names the Objective-C class a .NET class stands for (Info.plist refers to classes by it).</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute()
    {
    }

    public RegisterAttribute(string name) => Name = name;

    public string? Name { get; set; }
}

/// <summary>Exposes a method or property to Objective-C under a selector; the stand-in calls scene methods by it.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute()
    {
    }

    public ExportAttribute(string selector) => Selector = selector;

    public string? Selector { get; set; }
}

/// <summary>Asks the linker to keep a member; has no effect in the stand-in.</summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class PreserveAttribute : Attribute
{
    public bool AllMembers { get; set; }

    public bool Conditional { get; set; }
}
