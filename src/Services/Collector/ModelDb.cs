using System.Globalization;
using Torveto.Services.Analyzers;

namespace Torveto.Services.Providers;

/// <summary>
/// The model and language the collector's figures refer to.
/// </summary>
public static class ModelDb
{
    /// <summary>About 1.5 characters make a token in Chinese, 4 in other languages.</summary>
    public static double CharsPerToken => CurrentLang == "zh" ? 1.5 : 4.0;
    /// <summary>The share of the saved records that is analysed; 1 while none is saved.</summary>
    public static double ClassifierFactor =>
        ObservationPipeline.CountsDiagnostics() is var (raw, classified) && raw > 0 ? Math.Round((double)classified / raw, 2) : 1;
    /// <summary>The AI model of the settings; the analysis itself is rule-based.</summary>
    public static string CurrentModel => App.Config?.Model ?? "rule-based";
    public static string CurrentLang => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}
