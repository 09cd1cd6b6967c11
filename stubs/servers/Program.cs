// Stand-ins for the outside servers the app talks to, in one small program on loopback.
// Not the real services: each route does the plain work its caller needs and nothing more.
//   /low-power          the cloud relay's page that the web shell loads first
// Start: dotnet run --project stubs/servers -- --urls http://127.0.0.1:5400
var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/low-power", (string? platform) => Results.Content(
    $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Torveto relay</title></head>" +
    $"<body><p>relay page for {System.Net.WebUtility.HtmlEncode(platform ?? "web")}</p></body></html>",
    "text/html; charset=utf-8"));

app.Run();
