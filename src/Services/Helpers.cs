// Namespace of the shared helpers that SearchService and VectorStore import.
namespace Torveto.Helpers;
