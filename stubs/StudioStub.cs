// STAND-IN for Roblox Studio with the GaldeRa plugin running in it (neither can be had here): it holds a
// place in memory, loaded from place.json, finds the program's bridge on 127.0.0.1:38275-38279 the way the
// plugin does (POST /hello, GET /poll, POST /result, POST /events, POST /bye), and carries out each
// command on that tree. Not Roblox Studio.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class StudioStub(string placeJson)
{
    private static readonly int[] Ports = [38275, 38276, 38277, 38278, 38279];

    private sealed class StudioError(string message) : Exception(message);

    private sealed class Instance
    {
        public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
        public required string Name { get; set; }
        public required string ClassName { get; init; }
        public Instance? Parent { get; set; }
        public string? Source { get; set; }
        public List<Instance> Children { get; } = [];
        public JsonObject Properties { get; init; } = new();
        public string Path => Parent == null ? Name : Parent.Path + "/" + Name;
        public bool IsScript => ClassName is "Script" or "LocalScript" or "ModuleScript";
    }

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly JsonNode _place = JsonNode.Parse(placeJson)!;
    private readonly List<Instance> _services = [];
    private JsonArray _events = new();
    private string? _base;
    private string? _session;

    public string PlaceName => _place["name"]?.GetValue<string>() ?? "Place";

    private static Instance Load(JsonNode n, Instance? parent)
    {
        var i = new Instance
        {
            Name = n["name"]!.GetValue<string>(),
            ClassName = n["className"]!.GetValue<string>(),
            Parent = parent,
            Source = n["source"]?.GetValue<string>(),
            Properties = n["properties"]?.DeepClone().AsObject() ?? new JsonObject(),
        };
        foreach (var c in n["children"]?.AsArray() ?? new JsonArray()) i.Children.Add(Load(c!, i));
        return i;
    }

    /// <summary>Se connecte, exécute les commandes jusqu'à l'annulation, puis dit /bye.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        foreach (var s in _place["services"]!.AsArray()) _services.Add(Load(s!, null));
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_session == null && !await HelloAsync(ct)) await Task.Delay(1000, ct);
                else await PollAsync(ct);
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
            {
                if (!ct.IsCancellationRequested) _session = null;   // le programme est parti : on le cherche à nouveau
            }
        }
        if (_session != null)
            try { await _http.PostAsync($"{_base}/bye?session={_session}", null); }
            catch (HttpRequestException) { }
    }

    private async Task<bool> HelloAsync(CancellationToken ct)
    {
        foreach (var port in Ports)
        {
            try
            {
                using var quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                quick.CancelAfter(TimeSpan.FromSeconds(2));
                var res = await _http.PostAsJsonAsync($"http://127.0.0.1:{port}/hello", new JsonObject { ["place"] = PlaceName }, quick.Token);
                var session = (await res.Content.ReadFromJsonAsync<JsonNode>(ct))?["session"]?.GetValue<string>();
                if (!res.IsSuccessStatusCode || session == null) continue;
                (_base, _session) = ($"http://127.0.0.1:{port}", session);
                Console.WriteLine($"Connecté à Lormenex sur le port {port} : {PlaceName}");
                return true;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException && !ct.IsCancellationRequested) { }
        }
        return false;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        using var poll = await _http.GetAsync($"{_base}/poll?session={_session}", ct);
        if (poll.StatusCode == HttpStatusCode.Gone) { _session = null; return; }
        var body = await poll.Content.ReadFromJsonAsync<JsonNode>(ct);
        foreach (var cmd in body?["commands"]?.AsArray() ?? new JsonArray())
        {
            var reply = new JsonObject { ["id"] = cmd!["id"]!.DeepClone() };
            try
            {
                reply["data"] = Execute(cmd["type"]!.GetValue<string>(), cmd["args"] as JsonObject ?? new JsonObject());
                reply["ok"] = true;
            }
            catch (Exception e) when (e is StudioError or InvalidOperationException or FormatException)
            {
                reply["ok"] = false;
                reply["error"] = e is StudioError ? e.Message : "Arguments invalides : " + e.Message;
            }
            await _http.PostAsJsonAsync($"{_base}/result?session={_session}", reply, ct);
            if (_events.Count == 0) continue;
            var events = _events;
            _events = new JsonArray();
            await _http.PostAsJsonAsync($"{_base}/events?session={_session}", new JsonObject { ["events"] = events }, ct);
        }
    }

    private JsonNode Execute(string type, JsonObject a)
    {
        switch (type)
        {
            case "roots":
                return new JsonObject { ["nodes"] = Nodes(_services) };
            case "children":
                return new JsonObject { ["children"] = Nodes(Find(Str(a, "path")).Children) };
            case "read":
            {
                var i = Script(Find(Str(a, "path")));
                return new JsonObject { ["source"] = i.Source, ["node"] = Node(i) };
            }
            case "write":
            {
                var path = Str(a, "path");
                var created = TryFind(path) == null;
                var i = created ? Add(Find(ParentOf(path)), path[(path.LastIndexOf('/') + 1)..], a["className"]?.GetValue<string>() ?? "Script")
                                : Script(Find(path));
                i.Source = Str(a, "source");
                if (!created) Event("changed", i);
                return new JsonObject { ["created"] = created, ["node"] = Node(i) };
            }
            case "create":
            {
                var i = Add(Find(Str(a, "parentPath")), Str(a, "name"), Str(a, "className"));
                if (a["properties"] is JsonObject p) SetProps(i, p);
                return new JsonObject { ["node"] = Node(i) };
            }
            case "delete":
            {
                var i = Find(Str(a, "path"));
                if (i.Parent == null) throw new StudioError("Impossible de supprimer un service : " + i.Path);
                Event("removed", i);
                i.Parent.Children.Remove(i);
                return new JsonObject { ["deleted"] = i.Path };
            }
            case "rename":
            {
                var i = Find(Str(a, "path"));
                i.Name = Str(a, "name");
                Event("renamed", i);
                return new JsonObject { ["node"] = Node(i) };
            }
            case "move":
            {
                var i = Find(Str(a, "path"));
                var to = Find(Str(a, "parentPath"));
                for (var p = to; p != null; p = p.Parent)
                    if (p == i) throw new StudioError($"Impossible de déplacer {i.Path} dans lui-même.");
                if (i.Parent == null) throw new StudioError("Impossible de déplacer un service : " + i.Path);
                Event("removed", i);
                i.Parent.Children.Remove(i);
                i.Parent = to;
                to.Children.Add(i);
                Event("added", i);
                return new JsonObject { ["node"] = Node(i) };
            }
            case "find":
            {
                var query = Str(a, "query");
                var cls = a["className"]?.GetValue<string>();
                var hits = All(_services).Where(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                                     && (string.IsNullOrEmpty(cls) || i.ClassName == cls));
                return new JsonObject { ["results"] = Nodes(hits) };
            }
            case "getprops":
            {
                var i = Find(Str(a, "path"));
                var props = new JsonObject();
                foreach (var name in a["names"]?.AsArray().Select(n => n!.GetValue<string>()) ?? [])
                {
                    JsonNode? value = name switch
                    {
                        "Name" => i.Name,
                        "ClassName" => i.ClassName,
                        "Parent" => i.Parent?.Path,
                        "Source" when i.IsScript => i.Source,
                        _ => i.Properties[name]?.DeepClone(),
                    };
                    if (value != null) props[name] = value;
                }
                return new JsonObject { ["properties"] = props };
            }
            case "setprops":
            {
                var i = Find(Str(a, "path"));
                var failed = SetProps(i, a["properties"] as JsonObject ?? new JsonObject());
                Event("changed", i);
                return new JsonObject { ["failed"] = new JsonArray(failed.Select(f => (JsonNode?)f).ToArray()) };
            }
            case "insert":
            {
                var id = a["assetId"]?.ToString() ?? throw new StudioError("assetId manquant.");
                // An inserted asset here is a new, empty Model under the parent that keeps the id
                // only as an AssetId entry in its property bag; Roblox Studio instead loads the
                // asset's own contents into the place, so here the result never has children or
                // scripts.
                var model = Add(Find(Str(a, "parentPath")), a["name"]?.GetValue<string>() ?? "Asset " + id, "Model");
                model.Properties["AssetId"] = id;
                return new JsonObject { ["nodes"] = new JsonArray(Node(model)) };
            }
            default:
                throw new StudioError("Commande inconnue : " + type);
        }
    }

    private static string Str(JsonObject a, string name) =>
        a[name]?.GetValue<string>() ?? throw new StudioError($"Argument manquant : {name}.");

    private static string ParentOf(string path) =>
        path.Contains('/') ? path[..path.LastIndexOf('/')] : throw new StudioError("Chemin sans parent : " + path);

    private Instance? TryFind(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var current = _services.FirstOrDefault(s => s.Name == parts.FirstOrDefault());
        foreach (var part in parts.Skip(1))
            current = current?.Children.FirstOrDefault(c => c.Name == part);
        return current;
    }

    private Instance Find(string path) => TryFind(path) ?? throw new StudioError("Objet introuvable : " + path);

    private static Instance Script(Instance i) => i.IsScript ? i : throw new StudioError($"{i.Path} n'est pas un script.");

    private Instance Add(Instance parent, string name, string className)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(className))
            throw new StudioError("Nom et classe sont obligatoires.");
        var i = new Instance { Name = name, ClassName = className, Parent = parent };
        if (i.IsScript) i.Source = "";
        parent.Children.Add(i);
        Event("added", i);
        return i;
    }

    /// <summary>Applique les propriétés ; renvoie celles qui ne peuvent pas l'être.</summary>
    private static List<string> SetProps(Instance i, JsonObject props)
    {
        var failed = new List<string>();
        // Apart from ClassName, Parent, a non-string Name and null, any property name is stored
        // with whatever value it carries. Roblox Studio raises an error when the class has no
        // property of that name or the value has the wrong type, so this stub never refuses a
        // property for those reasons.
        foreach (var (name, value) in props)
        {
            if (name == "Name" && value?.GetValueKind() == System.Text.Json.JsonValueKind.String) i.Name = value.GetValue<string>();
            else if (name is "ClassName" or "Parent" or "Name" || value == null) failed.Add(name);
            else i.Properties[name] = value.DeepClone();
        }
        return failed;
    }

    private void Event(string kind, Instance i) => _events.Add(new JsonObject
    {
        ["kind"] = kind, ["id"] = i.Id, ["parentId"] = i.Parent?.Id,
        ["name"] = i.Name, ["className"] = i.ClassName, ["path"] = i.Path,
    });

    private static IEnumerable<Instance> All(IEnumerable<Instance> from) =>
        from.SelectMany(i => All(i.Children).Prepend(i));

    private static JsonArray Nodes(IEnumerable<Instance> list) => new(list.Select(i => (JsonNode?)Node(i)).ToArray());

    private static JsonObject Node(Instance i) => new()
    {
        ["id"] = i.Id, ["name"] = i.Name, ["className"] = i.ClassName, ["path"] = i.Path,
        ["childCount"] = i.Children.Count, ["isScript"] = i.IsScript,
    };
}
