namespace Torveto.Services.Reminder;

public sealed partial record ReminderGroup
{
    public bool IsRecurring => throw new NotImplementedException("issue 5");
}

public sealed partial record ReminderItem
{
    public string Id => throw new NotImplementedException("issue 5");
    public string Title => throw new NotImplementedException("issue 5");
    public string Kind => throw new NotImplementedException("issue 5");
    public string Pid => throw new NotImplementedException("issue 5");
    public string? NextRunAt => throw new NotImplementedException("issue 5");
}

public sealed partial class ReminderService
{
    public int SnoozeAll(string source, int minutes) => throw new NotImplementedException("issue 5");
}
