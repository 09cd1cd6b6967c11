// Stand-in for the cloud relay: serves the low-power page the iOS shell loads first.
static partial class StubRoutes
{
    static partial void MapRelay(WebApplication app) =>
        app.MapGet("/low-power", (string? platform) => Results.Content(
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>Torveto relay</title></head>" +
            $"<body><p>relay page for {System.Net.WebUtility.HtmlEncode(platform ?? "web")}</p></body></html>",
            "text/html; charset=utf-8"));
}
