namespace Torveto.Models;

/// <summary>What an item is to the reminders: only events, tasks and questions are planned.</summary>
public enum ItemKind
{
    Note,
    Event,
    Task,
    Question
}
