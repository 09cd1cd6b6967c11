namespace Torveto.Services;

public class VisualizationContext
{
    public List<Memory> Memories { get; } = [];

    public static VisualizationContext Build() => throw new NotImplementedException("issue 8");
}
