namespace Torveto.Services;

/// <summary>
/// What the visualisations are drawn from: the signed-in user's memory snapshot.
/// </summary>
public class VisualizationContext
{
    public List<Memory> Memories { get; } = [];

    public static VisualizationContext Build() => new() { Memories = { App.Memory.Load() } };
}
