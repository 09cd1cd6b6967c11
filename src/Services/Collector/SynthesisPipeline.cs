namespace Torveto.Services.Analyzers;

/// <summary>
/// Turns already-analysed items into memories.
/// </summary>
public class SynthesisPipeline
{
    public void Run() => throw new NotImplementedException("issue 8");
}
