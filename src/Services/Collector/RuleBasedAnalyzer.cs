using System.Text.RegularExpressions;
using Torveto.Models;

namespace Torveto.Services.Collector;

public class RuleBasedAnalyzer
{
    /// <summary>
    /// Stops at whitespace, quotes and closing brackets so links wrapped in parentheses or quotes
    /// aren't captured with them.
    /// </summary>
    private static readonly Regex UrlRx = new(@"https?://[^\s\)\]\""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MoneyRx = new(@"((RM|MY|₱|\$)\s*[\d,]+(\.\d{1,2})?)|(\d+[,\.]?\d*\s*(RM|ringgit|dollar|\$))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TimeRx = new(@"\b\d{1,2}:\d{2}(\s?(am|pm))?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 2 can run on across spaces and into following words, since spaces are allowed in the
    /// match.
    /// </summary>
    private static readonly Regex CodeRx = new(@"\b(pin|code|otp|kod|verifikasi|tac)[:\s-]*([a-zA-Z0-9\- ]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TrackingRx = new(@"\b([a-z]{2}\d{9,18}\s?[a-z]{2}|[gG][A-Z]{2}\d{11}|J&T[\d]+|[^\s]+\s*kg)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public AnalysisResult Analyze(CollectedMessage message) =>
        throw new NotImplementedException("issue 8");

    private static void Add(AnalysisResult r, string key, IEnumerable<string> values)
    {
        // Blank values are dropped and duplicates removed. A key is added only when something is
        // left, so an absent key means no match.
        var list = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
        if (list.Any())
        {
            r.RuleBasedExtraction[key] = list;
        }
    }
}
