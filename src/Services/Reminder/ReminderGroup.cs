namespace Torveto.Services.Reminder;

/// <summary>Group heads shared by the menu, the panel and the edit sheet.</summary>
public sealed partial record ReminderGroup(string Category, IReadOnlyList<ReminderItem> Items);
