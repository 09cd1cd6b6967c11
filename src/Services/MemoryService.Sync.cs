using Torveto.Data;

namespace Torveto.Services;

public partial class MemoryService
{
    public Memory.Profile GetProfile() => throw new NotImplementedException("issue 9");
    public void SaveProfile(Memory.Profile profile) => throw new NotImplementedException("issue 9");
    public void ApplyLearnPatterns(string? patternsJson) => throw new NotImplementedException("issue 9");
    public void ReceiveChat(ChatRow row) => throw new NotImplementedException("issue 9");
}
