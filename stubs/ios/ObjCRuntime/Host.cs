// Stand-in for the iOS SDK (ObjCRuntime): not Apple's code; the stand-in's own console, settings and Info.plist plumbing.
using System.Reflection;
using Foundation;

namespace ObjCRuntime;

/// <summary>What the stand-in shows a person, and the settings it reads from the environment.</summary>
internal static class Host
{
    private static readonly object OutGate = new();
    private static InfoPlist? _info;

    /// <summary>Prints one line a person would see on the device, prefixed with <c>[ios]</c>.</summary>
    public static void Say(string text)
    {
        lock (OutGate)
            Console.Out.WriteLine("[ios] " + OneLine(text));
    }

    /// <summary>Keeps a message on one line: line breaks become a visible <c>\n</c>.</summary>
    public static string OneLine(string? text) =>
        (text ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

    /// <summary>True when <c>IOS_STUB_DENY</c> names the permission (the person answers "Don't Allow").</summary>
    public static bool Denies(string permission) =>
        (Environment.GetEnvironmentVariable("IOS_STUB_DENY") ?? "")
            .Contains(permission, StringComparison.OrdinalIgnoreCase);

    /// <summary>The stand-in's own storage folder: <c>IOS_STUB_HOME</c>, else <c>$HOME/.ios-stub</c>.</summary>
    public static string StubHome
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("IOS_STUB_HOME");
            if (string.IsNullOrWhiteSpace(dir))
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home))
                    home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                dir = Path.Combine(home, ".ios-stub");
            }
            return dir;
        }
    }

    /// <summary>The app's Info.plist, read once from the output folder (empty when there is none).</summary>
    public static InfoPlist Info
    {
        get
        {
            if (_info is not null) return _info;
            var path = Path.Combine(AppContext.BaseDirectory, "Info.plist");
            InfoPlist info;
            try
            {
                info = File.Exists(path) ? InfoPlist.Load(path) : InfoPlist.Empty;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ios] Info.plist unreadable: {ex.Message}");
                info = InfoPlist.Empty;
            }
            return _info = info;
        }
    }

    /// <summary>The name shown in system prompts.</summary>
    public static string AppName =>
        Info.GetString("CFBundleDisplayName") ?? Info.GetString("CFBundleName")
        ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "App";

    /// <summary>Prints an exception that real iOS would have ended the app with, and carries on.</summary>
    public static void ReportCrash(string where, Exception ex)
    {
        if (ex is TargetInvocationException { InnerException: { } inner }) ex = inner;
        Say($"unhandled exception {where}: {ex.GetType().Name}: {ex.Message}");
        Console.Error.WriteLine(ex);
    }

    /// <summary>Calls the method the target exports under an Objective-C selector. False when none.</summary>
    public static bool InvokeExport(object target, string selector, params object?[] args)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (var t = target.GetType(); t is not null; t = t.BaseType)
        {
            foreach (var m in t.GetMethods(flags | BindingFlags.DeclaredOnly))
            {
                if (m.GetCustomAttribute<ExportAttribute>()?.Selector != selector) continue;
                var ps = m.GetParameters();
                var call = new object?[ps.Length];
                for (int i = 0; i < ps.Length && i < args.Length; i++) call[i] = args[i];
                m.Invoke(target, call);
                return true;
            }
        }
        return false;
    }
}
