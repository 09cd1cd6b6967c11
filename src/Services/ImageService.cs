/*
 * The Result record pairs image bytes with their MIME type and file extension.
 */
namespace Torveto.Services;

public static class ImageService
{
    public sealed record Result(byte[] Bytes, string MimeType, string Extension);
}
