// STAND-IN for the Lormenex cloud service, which can't be had here: browser pairing, account
// (a billing stand-in: always the unpaid plan), a small rule-based chat "model" that streams
// OpenAI-style chunks, and a knowledge base read from knowledge.json. Not the real service.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs;

public static class CloudStub
{
    public const string Email = "joueur@lormenex.test";
    private const int CostPerReply = 2;

    private sealed record Token(string Email, DateTime Expires);

    public static WebApplication Build(int port, TimeSpan tokenLifetime, int credits)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var codes = new ConcurrentDictionary<string, bool>();            // code -> approuvé
        var access = new ConcurrentDictionary<string, Token>();
        var refresh = new ConcurrentDictionary<string, string>();        // refresh -> email
        var balance = new ConcurrentDictionary<string, int>();
        var knowledge = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "knowledge.json")))!;

        JsonObject Issue(string email)
        {
            var token = new Token(email, DateTime.UtcNow + tokenLifetime);
            var a = Guid.NewGuid().ToString("N");
            var r = Guid.NewGuid().ToString("N");
            access[a] = token;
            refresh[r] = email;
            balance.TryAdd(email, credits);
            return new JsonObject { ["access_token"] = a, ["refresh_token"] = r };
        }

        string? User(HttpRequest req)
        {
            var h = req.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ") && access.TryGetValue(h[7..], out var t) && t.Expires > DateTime.UtcNow ? t.Email : null;
        }

        app.MapPost("/api/ide/device/start", () =>
        {
            var code = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            codes[code] = false;
            return Results.Json(new JsonObject { ["code"] = code });
        });
        app.MapGet("/auth/ide-connect", (string code) =>
        {
            if (!codes.ContainsKey(code)) return Results.Content("<p>Code inconnu.</p>", "text/html", statusCode: 404);
            codes[code] = true;
            return Results.Content($"<h1>Lormenex Studio est relié</h1><p>Compte {Email}. Tu peux fermer cette page.</p>", "text/html");
        });
        app.MapGet("/api/ide/device/poll", (string code) =>
        {
            if (!codes.TryGetValue(code, out var approved)) return Results.Json(new JsonObject { ["status"] = "missing" });
            if (!approved) return Results.Json(new JsonObject { ["status"] = "pending" });
            codes.TryRemove(code, out _);
            var reply = Issue(Email);
            reply["status"] = "approved";
            reply["user_email"] = Email;
            reply["user_name"] = Email.Split('@')[0];
            return Results.Json(reply);
        });
        app.MapPost("/api/ide/refresh", (JsonObject body) =>
            refresh.TryGetValue(body["refresh_token"]?.GetValue<string>() ?? "", out var email)
                ? Results.Json(Issue(email))
                : Results.StatusCode(401));

        app.MapGet("/api/lormenex/me", (HttpRequest req) => User(req) is not { } email ? Results.StatusCode(401) : Results.Json(new JsonObject
        {
            ["email"] = email,
            ["plan"] = "free",
            ["credits"] = balance.GetValueOrDefault(email),
            ["unlimited"] = false,
            ["model"] = "Lormenex Build 1",
            ["costPerReply"] = CostPerReply,
            ["modelReady"] = true,
        }));
        app.MapGet("/account", () =>
            Results.Content($"<h1>Compte Lormenex</h1><p>{Email} · offre gratuite · {balance.GetValueOrDefault(Email, credits)} crédits</p>", "text/html"));

        app.MapPost("/api/lormenex/chat", async (HttpContext ctx, JsonObject body) =>
        {
            if (User(ctx.Request) is not { } email) { ctx.Response.StatusCode = 401; return; }
            if (balance.GetValueOrDefault(email) < CostPerReply)
            {
                ctx.Response.StatusCode = 402;
                await ctx.Response.WriteAsJsonAsync(new JsonObject { ["error"] = "Crédits insuffisants : recharge ton compte Lormenex." });
                return;
            }
            balance.AddOrUpdate(email, 0, (_, b) => b - CostPerReply);
            ctx.Response.ContentType = "text/event-stream";
            foreach (var chunk in ChatModel.Reply(body["messages"]!.AsArray(), body["tools"]?.AsArray().Count > 0))
            {
                await ctx.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
                await ctx.Response.Body.FlushAsync();
            }
            await ctx.Response.WriteAsync("data: [DONE]\n\n");
        });

        app.MapGet("/api/lormenex/skill", (HttpRequest req, string name) =>
            User(req) == null ? Results.StatusCode(401)
            : knowledge["skills"]?[name] is { } text ? Results.Json(new JsonObject { ["text"] = text.DeepClone() })
            : Results.NotFound(new JsonObject { ["error"] = "Compétence inconnue : " + name }));
        app.MapGet("/api/lormenex/docs", (HttpRequest req, string? q, string? path) =>
        {
            if (User(req) == null) return Results.StatusCode(401);
            var docs = knowledge["docs"]!.AsArray();
            if (path != null)
                return docs.FirstOrDefault(d => d!["path"]!.GetValue<string>() == path) is { } page
                    ? Results.Json(new JsonObject { ["text"] = page["text"]!.DeepClone() })
                    : Results.NotFound(new JsonObject { ["error"] = "Page inconnue : " + path });
            var results = docs.Where(d => Matches(d!["title"] + " " + d["text"], q))
                .Select(d => (JsonNode?)new JsonObject { ["path"] = d!["path"]!.DeepClone(), ["title"] = d["title"]!.DeepClone() });
            return Results.Json(new JsonObject { ["results"] = new JsonArray(results.ToArray()) });
        });
        app.MapGet("/api/lormenex/assets", (HttpRequest req, string? q, string? kind, int? limit) =>
        {
            if (User(req) == null) return Results.StatusCode(401);
            var items = knowledge["assets"]!.AsArray()
                .Where(a => (string.IsNullOrEmpty(kind) || a!["kind"]!.GetValue<string>() == kind) && Matches(a!["name"]!.GetValue<string>(), q))
                .Take(limit ?? 12)
                .Select(a => (JsonNode?)new JsonObject
                {
                    ["id"] = a!["id"]!.DeepClone(), ["name"] = a["name"]!.DeepClone(),
                    ["creator"] = a["creator"]!.DeepClone(), ["hasScripts"] = a["hasScripts"]!.DeepClone(),
                });
            return Results.Json(new JsonObject { ["items"] = new JsonArray(items.ToArray()) });
        });
        return app;
    }

    // Au moins un mot de la requête figure dans le texte.
    private static bool Matches(string text, string? query) =>
        (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The stand-in's "model", a plain rule written from the request: <c>/tool_name {json}</c> calls that
/// tool; a tool result gets a short markdown summary (none for an empty one); anything else gets a reply built from its text.
/// </summary>
public static class ChatModel
{
    public static IEnumerable<JsonObject> Reply(JsonArray messages, bool toolsOffered)
    {
        var last = messages.LastOrDefault();
        var role = last?["role"]?.GetValue<string>();
        var content = last?["content"]?.GetValue<string>() ?? "";
        if (role == "user" && toolsOffered && content.StartsWith('/'))
        {
            var space = content.IndexOf(' ');
            var name = space < 0 ? content[1..] : content[1..space];
            var args = space < 0 ? "{}" : content[(space + 1)..].Trim();
            var half = args.Length / 2;
            // l'appel arrive en morceaux, comme d'un vrai modèle
            yield return Chunk(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12], ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = name, ["arguments"] = args[..half] },
            }) });
            yield return Chunk(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = args[half..] },
            }) });
            yield return Chunk(new JsonObject(), "tool_calls");
            yield break;
        }
        var text = role == "tool" ? Summary(messages, last!) : Answer(content);
        for (var i = 0; i < text.Length; i += 16)
            yield return Chunk(new JsonObject { ["content"] = text.Substring(i, Math.Min(16, text.Length - i)) });
        yield return Chunk(new JsonObject(), "stop");
    }

    private static string Summary(JsonArray messages, JsonNode tool)
    {
        var id = tool["tool_call_id"]?.GetValue<string>();
        var name = messages.SelectMany(m => m?["tool_calls"]?.AsArray() ?? new JsonArray())
            .FirstOrDefault(c => c?["id"]?.GetValue<string>() == id)?["function"]?["name"]?.GetValue<string>() ?? "outil";
        var result = tool["content"]?.GetValue<string>() ?? "";
        if (result.Trim().Length == 0) return "";   // rien à résumer : réponse vide
        if (result.StartsWith("Erreur :")) return $"L'outil `{name}` a échoué :\n\n> {result[8..].Trim()}";
        var lines = result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return $"**{name}** a répondu ({lines.Length} ligne(s)) :\n\n```\n{string.Join('\n', lines.Take(12))}\n```";
    }

    private static string Answer(string text)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return $"## Reçu\n\nTu demandes : *{text.Trim()}*\n\n- {words.Length} mot(s)\n- le plus long : **{words.MaxBy(w => w.Length)}**\n\n"
            + "Pour appeler un outil : `/nom_outil {\"argument\": \"valeur\"}`.";
    }

    private static JsonObject Chunk(JsonObject delta, string? finish = null) => new()
    {
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }),
    };
}
