/*
 * Holds a single process-wide session string in a static settable property.
 */
namespace Torveto.Services.Web;

/// <summary>原生会话：页面交来的云端会话令牌。</summary>
public static class CloudCapture
{
    public static class Store
    {
        public static string? Session { get; set; }
    }
}
