// Stand-ins for the outside servers the app talks to, in one small program on loopback.
// Not the real services: each route does the plain work its caller needs and nothing more.
// Each stand-in maps its routes in its own file (a StubRoutes.Map* part):
//   Relay.cs    /low-power          the cloud relay's page that the web shell loads first
//   Ai.cs       /ai/chat/completions, /ai/embeddings   the OpenAI-compatible AI service
//   Speech.cs   /speech/inference (WebSocket)   the Dashscope speech recognition service
//   Account.cs  /account/login, /account/refresh, /account/public-key   the account (sign-in) service
//   Sync.cs     /api/sync, /sync/tokens, /sync/_page   the sync server (rows per table per user, rising seq)
// Start: dotnet run --project stubs/servers -- --urls http://127.0.0.1:5400
var app = WebApplication.CreateBuilder(args).Build();
StubRoutes.MapAll(app);
app.Run();

static partial class StubRoutes
{
    static partial void MapRelay(WebApplication app);
    static partial void MapAi(WebApplication app);
    static partial void MapSpeech(WebApplication app);
    static partial void MapAccount(WebApplication app);
    static partial void MapSync(WebApplication app);

    public static void MapAll(WebApplication app)
    {
        MapRelay(app);
        MapAi(app);
        MapSpeech(app);
        MapAccount(app);
        MapSync(app);
    }
}
