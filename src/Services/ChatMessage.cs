/*
 * A role and content pair that AiService sends as one chat message.
 */
using Microsoft.Data.Sqlite;
using Torveto.Data;

namespace Torveto.Services;

public record ChatMessage(string Role, string Content);
