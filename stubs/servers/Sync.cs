// Stand-in for the sync server (/api/sync?token=...). Per user it keeps the rows pushed to each
// table (items, chat, files, relations, one profile) under a rising seq; a POST stores what it
// carries (a deleted row replaces the live one, so deletes reach the other devices) and answers
// with the rows past the client's since_seq_* — at most SyncPage a table, with "more" when more
// wait. POST /sync/tokens?user=NAME mints a token for NAME; any other token gets 401 and a JSON
// error. POST /sync/_page?size=N sets the page size (for runs that need "more").
using System.Text.Json.Nodes;

static partial class StubRoutes
{
    sealed class SyncAccount
    {
        public long Seq;
        public readonly Dictionary<string, Dictionary<string, (long Seq, JsonObject Row)>> Tables = new();
        public JsonObject? Profile;
    }

    static readonly (string Table, string Key)[] SyncTables = [("items", "id"), ("chat", "id"), ("files", "id"), ("relations", "relation_id")];
    static readonly Dictionary<string, SyncAccount> SyncAccounts = new();
    static readonly Dictionary<string, SyncAccount> SyncTokens = new();
    static int SyncPage = 100;

    static partial void MapSync(WebApplication app)
    {
        app.MapPost("/sync/tokens", (string user) =>
        {
            var token = Guid.NewGuid().ToString("N");
            lock (SyncTokens)
            {
                if (!SyncAccounts.TryGetValue(user, out var account)) SyncAccounts[user] = account = new();
                SyncTokens[token] = account;
            }
            return Results.Json(new { token, user });
        });
        app.MapPost("/sync/_page", (int size) => { SyncPage = size; return Results.Ok(); });
        app.MapPost("/api/sync", async (string? token, HttpRequest req) =>
        {
            SyncAccount? account;
            lock (SyncTokens) account = token is not null && SyncTokens.TryGetValue(token, out var a) ? a : null;
            if (account is null) return Results.Json(new { error = "invalid sync token" }, statusCode: 401);
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!.AsObject();
            var resp = new JsonObject();
            var more = false;
            lock (account)
            {
                foreach (var (table, key) in SyncTables)
                {
                    if (!account.Tables.TryGetValue(table, out var rows)) account.Tables[table] = rows = new();
                    foreach (var pushed in body[table]?.AsArray() ?? [])
                    {
                        var row = pushed!.DeepClone().AsObject();
                        var seq = ++account.Seq;
                        if (table != "relations") row["seq"] = seq;
                        if ((bool?)row["deleted"] == true) row.Remove("data_b64");
                        rows[(string)row[key]!] = (seq, row);
                    }
                    var since = (long?)body[$"since_seq_{table}"] ?? 0;
                    var past = rows.Values.Where(r => r.Seq > since).OrderBy(r => r.Seq).ToList();
                    var page = past.Take(SyncPage).ToList();
                    resp[table] = new JsonArray(page.Select(r => r.Row.DeepClone()).ToArray());
                    resp[$"since_seq_{table}"] = page.Count > 0 ? page[^1].Seq : since;
                    more |= past.Count > page.Count;
                }
                if (body["profile"] is JsonObject profile)
                {
                    account.Profile = profile.DeepClone().AsObject();
                    account.Profile["updated_at_seq"] = ++account.Seq;
                }
                var sinceProfile = (long?)body["since_seq_profile"] ?? 0;
                var profileSeq = (long?)account.Profile?["updated_at_seq"] ?? 0;
                if (profileSeq > sinceProfile) resp["profile"] = account.Profile!.DeepClone();
                resp["since_seq_profile"] = Math.Max(profileSeq, sinceProfile);
            }
            resp["more"] = more;
            return Results.Content(resp.ToJsonString(), "application/json");
        });
    }
}
