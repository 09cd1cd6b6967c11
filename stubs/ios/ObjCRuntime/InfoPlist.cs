// Stand-in for the iOS SDK (ObjCRuntime): not Apple's code; reads the XML form of a property list.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace ObjCRuntime;

/// <summary>An XML property list: dict → Dictionary, array → List, string, bool, long, double, DateTime, byte[].</summary>
internal sealed class InfoPlist
{
    public static readonly InfoPlist Empty = new(new Dictionary<string, object?>());

    public Dictionary<string, object?> Root { get; }

    private InfoPlist(Dictionary<string, object?> root) => Root = root;

    /// <summary>
    /// Only the XML form is read; a binary property list, a form Apple tools also write, makes
    /// XmlReader throw here.
    /// </summary>
    public static InfoPlist Load(string path)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        var doc = XDocument.Load(reader);
        var top = doc.Root?.Elements().FirstOrDefault();
        return new InfoPlist(top is not null && Parse(top) is Dictionary<string, object?> d ? d : new());
    }

    public object? Get(string key) => Root.TryGetValue(key, out var v) ? v : null;

    public string? GetString(string key) => Get(key) as string;

    public IEnumerable<string> GetStrings(string key) =>
        (Get(key) as List<object?>)?.OfType<string>() ?? Enumerable.Empty<string>();

    private static object? Parse(XElement e) => e.Name.LocalName switch
    {
        "dict" => ParseDict(e),
        "array" => e.Elements().Select(Parse).ToList(),
        "string" => e.Value,
        "true" => true,
        "false" => false,
        "integer" => long.Parse(e.Value.Trim(), CultureInfo.InvariantCulture),
        "real" => double.Parse(e.Value.Trim(), CultureInfo.InvariantCulture),
        "date" => DateTime.Parse(e.Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
        "data" => Convert.FromBase64String(string.Concat(e.Value.Where(c => !char.IsWhiteSpace(c)))),
        _ => e.Value,
    };

    private static Dictionary<string, object?> ParseDict(XElement e)
    {
        var result = new Dictionary<string, object?>();
        string? key = null;
        foreach (var child in e.Elements())
        {
            if (child.Name.LocalName == "key") { key = child.Value; continue; }
            if (key is null) continue;
            result[key] = Parse(child);
            key = null;
        }
        return result;
    }
}
