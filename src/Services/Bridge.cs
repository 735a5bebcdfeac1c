using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lormenex.Services;

public sealed class BridgeException(string message) : Exception(message);

public sealed record StudioEvent(string Kind, string Id, string? ParentId, string Name, string ClassName, string Path);

/// <summary>
/// Pont local avec le plugin Roblox Studio : chaque commande de l'assistant est envoyée au plugin,
/// exécutée dans Studio, puis son résultat est renvoyé à l'app.
///
/// Protocole du plugin : POST /hello, puis une boucle sur GET /poll qui attend une commande ;
/// le plugin l'exécute et la renvoie via POST /result.
/// </summary>
public sealed class Bridge : IDisposable
{
    /// <summary>
    /// Start tries these in order and keeps the first that binds; Port records which one.
    /// </summary>
    public static readonly int[] Ports = [38275, 38276, 38277, 38278, 38279];

    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _waiting = new();
    private Session? _session;

    public int Port { get; private set; }
    public bool IsConnected { get { lock (_lock) { return _session != null; } } }
    public string? Place { get { lock (_lock) { return _session?.Place; } } }

    /// <summary>(connecté, message)</summary>
    public event Action<bool, string>? ConnectionChanged;
    public event Action<StudioEvent>? StudioChanged;

    private sealed class Session(string id, string place)
    {
        public string Id { get; } = id;
        public string Place { get; } = place;
        public BlockingCollection<JsonObject> Commands { get; } = [];
        public DateTime LastSeen { get; set; } = DateTime.UtcNow;
    }

    public bool Start()
    {
        foreach (var port in Ports)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException)
            {
                // A port in use throws on Start; the failed listener is closed before the next
                // port is tried.
                listener.Close();
                continue;
            }

            _listener = listener;
            Port = port;
            _cts = new CancellationTokenSource();
            // Both loops share one token, so Dispose stops them together.
            _ = Task.Run(() => AcceptLoop(listener, _cts.Token));
            _ = Task.Run(() => WatchdogLoop(_cts.Token));
            return true;
        }

        return false;
    }

    private async Task AcceptLoop(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            // Each request runs on its own task so a /poll held for up to 18 s never blocks
            // /result or /hello.
            _ = Task.Run(() => Handle(ctx, ct));
        }
    }

    private async Task WatchdogLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }

            bool dead;
            // Checked every 5 s, so a silent Studio is dropped 45 to 50 s after it was last seen.
            // A live plugin polls at least every 18 s and stays well inside this.
            lock (_lock) { dead = _session != null && DateTime.UtcNow - _session.LastSeen > TimeSpan.FromSeconds(45); }
            if (dead)
            {
                Drop("Studio ne répond plus");
            }
        }
    }

    private async Task Handle(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            var path = ctx.Request.Url?.AbsolutePath ?? "/";
            var sessionId = ctx.Request.QueryString["session"];

            string body = "";
            if (ctx.Request.HasEntityBody)
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync(ct);
            }

            JsonNode? json = null;
            if (body.Length > 0)
            {
                try { json = JsonNode.Parse(body); }
                catch (JsonException) { }
            }

            switch (path)
            {
                case "/hello":
                    await Reply(ctx, 200, Hello(json));
                    return;
                case "/poll":
                    await Poll(ctx, sessionId, ct);
                    return;
                case "/result":
                    // 410 tells a plugin instance that its session was replaced by a newer /hello
                    // or dropped.
                    if (!Known(sessionId)) { await Reply(ctx, 410, new JsonObject { ["ok"] = false }); return; }
                    Complete(json);
                    await Reply(ctx, 200, new JsonObject { ["ok"] = true });
                    return;
                case "/events":
                    if (!Known(sessionId)) { await Reply(ctx, 410, new JsonObject { ["ok"] = false }); return; }
                    Emit(json);
                    await Reply(ctx, 200, new JsonObject { ["ok"] = true });
                    return;
                case "/bye":
                    // Déconnecté seulement si c'est bien l'instance en cours qui part (un rechargement rapide
                    // envoie /bye juste après le /hello de la nouvelle instance).
                    if (Known(sessionId)) Drop(null);
                    await Reply(ctx, 200, new JsonObject { ["ok"] = true });
                    return;
                default:
                    await Reply(ctx, 404, new JsonObject { ["ok"] = false });
                    return;
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException or OperationCanceledException)
        {
        }
    }

    private bool Known(string? id)
    {
        lock (_lock)
        {
            // A known request also counts as a sign of life for the watchdog.
            if (_session == null || _session.Id != id) return false;
            _session.LastSeen = DateTime.UtcNow;
            return true;
        }
    }

    private JsonObject Hello(JsonNode? json)
    {
        var place = json?["place"]?.GetValue<string>() ?? "Place";
        Session? old;
        Session current;
        lock (_lock)
        {
            old = _session;
            // A fresh id on every /hello retires the previous instance; its later requests get
            // 410.
            current = new Session(Guid.NewGuid().ToString("N"), place);
            _session = current;
        }
        // Completing the old queue ends any /poll still blocked on it. Pending calls are failed
        // because their commands were sent to the old instance.
        old?.Commands.CompleteAdding();
        FailAll("Studio s'est reconnecté.");
        ConnectionChanged?.Invoke(true, place);

        return new JsonObject { ["ok"] = true, ["session"] = current.Id };
    }

    private async Task Poll(HttpListenerContext ctx, string? sessionId, CancellationToken ct)
    {
        Session? s;
        lock (_lock) { s = _session?.Id == sessionId ? _session : null; }
        if (s == null)
        {
            await Reply(ctx, 410, new JsonObject { ["ok"] = false });
            return;
        }

        var commands = new JsonArray();
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Long poll: after 18 s with nothing queued, an empty batch goes back and the plugin
            // polls again.
            wait.CancelAfter(TimeSpan.FromSeconds(18));
            // LastSeen is set before and after the wait so the wait itself never counts as
            // silence.
            s.LastSeen = DateTime.UtcNow;

            // Throws InvalidOperationException once Hello or Drop completed the queue; the plugin
            // then gets an empty batch.
            if (s.Commands.TryTake(out var first, Timeout.Infinite, wait.Token))
            {
                commands.Add(first);
                // un lot : toutes les commandes déjà en attente
                while (s.Commands.TryTake(out var next)) commands.Add(next);
            }
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }

        s.LastSeen = DateTime.UtcNow;
        await Reply(ctx, 200, new JsonObject { ["ok"] = true, ["commands"] = commands });
    }

    private void Complete(JsonNode? json)
    {
        var id = json?["id"]?.GetValue<string>();
        // Ids that are unknown, timed out or already failed are ignored, so a late result is
        // simply dropped.
        if (id == null || !_waiting.TryRemove(id, out var tcs)) return;

        if (json?["ok"]?.GetValue<bool>() == true)
        {
            // The clone detaches the data from the request document so the caller can attach it
            // elsewhere.
            tcs.TrySetResult(json["data"]?.DeepClone());
        }
        else
        {
            tcs.TrySetException(new BridgeException(json?["error"]?.GetValue<string>() ?? "Erreur du plugin."));
        }
    }

    private void Emit(JsonNode? json)
    {
        if (json?["events"] is not JsonArray events) return;
        foreach (var e in events)
        {
            if (e == null) continue;
            StudioChanged?.Invoke(new StudioEvent(
                e["kind"]?.GetValue<string>() ?? "changed",
                e["id"]?.GetValue<string>() ?? "",
                e["parentId"]?.GetValue<string>(),
                e["name"]?.GetValue<string>() ?? "",
                e["className"]?.GetValue<string>() ?? "",
                e["path"]?.GetValue<string>() ?? ""));
        }
    }

    private static async Task Reply(HttpListenerContext ctx, int status, JsonObject body)
    {
        var payload = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = payload.Length;
        await ctx.Response.OutputStream.WriteAsync(payload);
        ctx.Response.Close();
    }

    private void Drop(string? reason)
    {
        Session? old;
        lock (_lock)
        {
            old = _session;
            // Swapped under the lock so only one caller sees the old session. When the watchdog
            // and /bye both drop, ConnectionChanged fires only once.
            _session = null;
        }

        if (old == null)
        {
            return;
        }

        old.Commands.CompleteAdding();
        FailAll("Roblox Studio n'est plus connecté.");
        ConnectionChanged?.Invoke(false, reason!);
    }

    private void FailAll(string message)
    {
        // Works on a snapshot of the keys; TryRemove makes sure each waiter is failed once even if
        // Complete runs at the same time.
        foreach (var key in _waiting.Keys.ToArray())
        {
            if (_waiting.TryRemove(key, out var tcs))
            {
                tcs.TrySetException(new BridgeException(message));
            }
        }
    }

    /// <summary>Envoie une commande au plugin et attend le résultat.</summary>
    public async Task<JsonNode?> CallAsync(string type, JsonObject args, CancellationToken ct = default)
    {
        Session? s;
        lock (_lock) { s = _session; }
        if (s == null)
        {
            throw new BridgeException("Roblox Studio n'est pas connecté. Ouvre le plugin Lormenex dans Studio et clique sur Connexion.");
        }

        var id = Guid.NewGuid().ToString("N");
        // Keeps the caller's continuation off the request-handler thread that calls TrySetResult.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before enqueueing so a fast result always finds its waiter.
        _waiting[id] = tcs;

        try
        {
            s.Commands.Add(new JsonObject { ["id"] = id, ["type"] = type, ["args"] = args });
        }
        catch (InvalidOperationException)
        {
            _waiting.TryRemove(id, out _);
            throw new BridgeException("Roblox Studio n'est plus connecté.");
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            return await tcs.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _waiting.TryRemove(id, out _);
            throw new BridgeException("Roblox Studio n'a pas répondu à temps.");
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        try
        {
            _listener?.Stop();
            _listener?.Close();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
