using Torveto.Services.Analyzers;

namespace Torveto.Services;

public partial class MemoryService
{
    public ObservationPipeline ObservationPipeline { get; } = new();
    public SynthesisPipeline SynthesisPipeline { get; } = new();

    public int Adapt() => throw new NotImplementedException("issue 8");
    public int DebugCountState() => throw new NotImplementedException("issue 8");
    public int DebugCountSummaries() => throw new NotImplementedException("issue 8");
}
