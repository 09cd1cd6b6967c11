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

    /// <summary>
    /// The kinds of what was found and the category each gives, strongest first: a message with a
    /// code is a verification whatever else it holds.
    /// </summary>
    private static readonly (string Key, MessageCategory Category)[] Categories =
        [("code", MessageCategory.Verification), ("tracking", MessageCategory.Logistics), ("money", MessageCategory.Finance),
         ("time", MessageCategory.Schedule), ("url", MessageCategory.Info)];

    /// <summary>
    /// Fills the message's category, tags (the kinds found) and entities (the values found) from
    /// the patterns and marks it analysed. Never throws: a failure leaves the message pending.
    /// </summary>
    public AnalysisResult Analyze(CollectedMessage message)
    {
        var r = new AnalysisResult();
        try
        {
            var text = $"{message.Subject}\n{message.Content}";
            Add(r, "url", UrlRx.Matches(text).Select(m => m.Value));
            Add(r, "money", MoneyRx.Matches(text).Select(m => m.Value.Trim()));
            Add(r, "time", TimeRx.Matches(text).Select(m => m.Value));
            Add(r, "code", CodeRx.Matches(text).Select(m => m.Groups[2].Value.Trim()));
            Add(r, "tracking", TrackingRx.Matches(text).Select(m => m.Value));
            r.Category = Categories.FirstOrDefault(c => r.RuleBasedExtraction.ContainsKey(c.Key)).Category;
            r.Tags = r.RuleBasedExtraction.Keys.ToList();
            r.Entities = r.RuleBasedExtraction;
            (message.Category, message.Tags, message.Entities, message.AnalysisStatus) = (r.Category, r.Tags, r.Entities, "analyzed");
        }
        catch (Exception ex) { RuntimeLog.Error($"[RuleBasedAnalyzer] 分析失败 ({message.MessageId})", ex); }
        return r;
    }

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
