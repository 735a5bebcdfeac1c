/*
 * Runs a chat model in a loop in which it can inspect and edit a Roblox game through tools.
 * RunAsync sends the shared history and the Tools schema to ApiClient.ChatAsync, streams the reply
 * text to the caller, and appends the assistant turn to the history. It then runs each requested
 * call through ExecuteAsync and appends the result as a tool message. ExecuteAsync maps tool names
 * either to Bridge.CallAsync commands, renaming snake_case arguments to camelCase, or to
 * ApiClient.GetKnowledgeAsync endpoints, and returns readable text. The history array is mutated
 * in place, so the caller sees every turn this loop adds.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Lormenex.Services;

/// <summary>
/// The agent loop. It reads, decides, calls a tool, reads the result, and repeats
/// until the model has nothing more to call. Tool calls are run one at a time,
/// which keeps every edit ordered and every failure attributable to a single step.
/// </summary>
public sealed class Agent
{
    private readonly ApiClient _api;
    private readonly Bridge _bridge;
    /// <summary>
    /// Each step is one model request, and the nudge request for a summary counts as one, so a run
    /// makes at most 30 requests.
    /// </summary>
    private const int MaxSteps = 30;
    /// <summary>
    /// Cap on the text of one tool result, applied before it reaches the callback or the history.
    /// </summary>
    private const int MaxToolChars = 14000;

    public Agent(ApiClient api, Bridge bridge) { _api = api; _bridge = bridge; }

    // ---- Tool schema -------------------------------------------------------

    private static JsonObject Str(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description,
    };

    /// <summary>
    /// Builds one function entry for the tools list, marking the given property names as required.
    /// Because a JsonNode can have only one parent, every call needs a properties object of its
    /// own.
    /// </summary>
    private static JsonObject Tool(string name, string description, JsonObject properties, params string[] required) => new()
    {
        ["type"] = "function",
        ["function"] = new JsonObject
        {
            ["name"] = name,
            ["description"] = description,
            ["parameters"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = new JsonArray(required.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
            },
        },
    };

    /// <summary>
    /// Shared template that is never attached directly; each tool takes a DeepClone, since adding
    /// the same node to two parents would throw.
    /// </summary>
    private static readonly JsonObject PathProp = Str(
        "Chemin dans le jeu, avec des barres obliques, par exemple " +
        "ServerScriptService/Modules/DataService.");

    /// <summary>
    /// Sent as-is on every request until the nudge. Each name here has a matching case in
    /// ExecuteAsync; a name without one reaches the default case and comes back to the model as an
    /// error.
    /// </summary>
    public static readonly JsonArray Tools = new()
    {
        Tool("list_children", "Liste les enfants d'un objet du jeu (nom, classe, chemin).",
            new JsonObject { ["path"] = PathProp.DeepClone() }, "path"),

        Tool("read_script", "Lit le code d'un Script, LocalScript ou ModuleScript.",
            new JsonObject { ["path"] = PathProp.DeepClone() }, "path"),

        Tool("write_script", "Écrit le code complet d'un script. Le crée s'il n'existe pas (le dossier parent doit exister).",
            new JsonObject
            {
                ["path"] = PathProp.DeepClone(),
                ["source"] = Str("Le code Luau complet du script."),
                ["class_name"] = Str("Script, LocalScript ou ModuleScript. Utilisé seulement à la création. Par défaut Script."),
            }, "path", "source"),

        Tool("create_instance", "Crée un objet (Folder, Part, RemoteEvent, ScreenGui, etc.) dans un parent.",
            new JsonObject
            {
                ["parent_path"] = Str("Chemin du parent."),
                ["class_name"] = Str("Classe Roblox à créer."),
                ["name"] = Str("Nom de l'objet."),
                ["properties"] = new JsonObject { ["type"] = "object", ["description"] = "Propriétés initiales, ex. {\"Anchored\": true, \"Size\": [4,1,4]}." },
            }, "parent_path", "class_name", "name"),

        Tool("delete_instance", "Supprime un objet et ses enfants (annulable avec Ctrl+Z dans Studio).",
            new JsonObject { ["path"] = PathProp.DeepClone() }, "path"),

        Tool("rename_instance", "Renomme un objet.",
            new JsonObject { ["path"] = PathProp.DeepClone(), ["name"] = Str("Nouveau nom.") }, "path", "name"),

        Tool("move_instance", "Déplace un objet dans un autre parent.",
            new JsonObject { ["path"] = PathProp.DeepClone(), ["new_parent_path"] = Str("Chemin du nouveau parent.") },
            "path", "new_parent_path"),

        Tool("find_instances", "Cherche des objets par nom (et classe) dans tout le jeu.",
            new JsonObject
            {
                ["query"] = Str("Morceau du nom."),
                ["class_name"] = Str("Classe à filtrer (optionnel, ex. Script)."),
            }, "query"),

        Tool("get_properties", "Lit des propriétés d'un objet.",
            new JsonObject
            {
                ["path"] = PathProp.DeepClone(),
                ["names"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                },
            }, "path", "names"),

        Tool("set_properties", "Modifie des propriétés d'un objet (Vector3 en [x,y,z], Color3 en \"#rrggbb\" ou [r,g,b], énumérations par leur nom).",
            new JsonObject
            {
                ["path"] = PathProp.DeepClone(),
                ["properties"] = new JsonObject { ["type"] = "object" },
            }, "path", "properties"),

        Tool("load_skill", "Charge une compétence Roblox (méthodes et pièges d'un domaine : datastore-persistence, combat-systems, gui-systems, security-hardening, performance-optimization, luau-mastery, etc.).",
            new JsonObject { ["name"] = Str("Nom de la compétence.") }, "name"),

        Tool("search_docs", "Cherche dans la documentation officielle de Roblox (classes, services, guides).",
            new JsonObject { ["query"] = Str("Mots-clés en anglais.") }, "query"),
        Tool("search_assets", "Cherche dans la bibliothèque de plus d'un million d'assets gratuits (VFX, modèles, sons, images, animations, meshes). Renvoie id, nom, créateur et si l'asset contient des scripts.",
            new JsonObject
            {
                ["query"] = Str("Mots-clés en anglais, ex. fire explosion."),
                ["kind"] = new JsonObject{["type"]="string",["enum"]=new JsonArray("vfx","model","audio","image","animation","mesh"),["description"]="Type d'asset."},
            }, "query","kind"),
        Tool("insert_asset", "Insère un asset de la bibliothèque dans le jeu. L'utilisateur doit donner son accord à chaque insertion : explique pourquoi dans reason.",
            new JsonObject
            {
                ["asset_id"] = new JsonObject{["type"]="integer",["description"]="Identifiant renvoyé par search_assets."},
                ["name"] = Str("Nom de l'asset, tel que renvoyé par search_assets."),
                ["parent_path"] = Str("Où l'insérer, par exemple Workspace ou ServerStorage."),
                ["reason"] = Str("Une phrase : pourquoi cet asset."),
            }, "asset_id","name","parent_path","reason"),

        Tool("read_doc", "Lit une page de la documentation trouvée avec search_docs.",
            new JsonObject { ["path"] = Str("Chemin renvoyé par search_docs.") }, "path"),
    };

    // ---- The loop ----------------------------------------------------------

    /// <summary>
    /// Runs one user request to completion. <paramref name="history"/> is the
    /// conversation including the new user message; the model's replies and the
    /// tool results are appended to it here so the chat can keep them.
    /// <paramref name="approve"/> is asked before anything that puts an asset
    /// from a third party into the player's game.
    /// </summary>
    public async Task RunAsync(
        JsonArray history,
        Action<string> onText,
        Action<ToolUse> onToolStart,
        Action<ToolUse, string, bool> onToolDone,
        Func<ToolUse, Task<bool>> approve,
        CancellationToken ct = default)
    {
        // Set once any step has produced tool calls; only then does an empty final reply trigger
        // the request for a summary.
        var usedTools = false;
        // Allows at most one summary request per run; afterwards the tool list sent is empty.
        var nudged = false;

        // Leaving through return means the model replied without calls; falling out of the loop
        // means all 30 steps were used.
        for (var step = 0; step < MaxSteps; step++)
        {
            var text = new StringBuilder();
            var calls = new List<ToolCall>();

            // Once the model has been asked to wrap up, stop offering tools:
            // small models otherwise loop on the same call, and an answer that
            // sums up the work is what we want.
            await foreach (var ev in _api.ChatAsync(history, nudged ? new JsonArray() : Tools, ct))
            {
                // Event types other than text deltas and tool calls are ignored.
                switch (ev)
                {
                    case TextDelta d:
                        text.Append(d.Text);
                        onText(d.Text);
                        break;
                    case ToolCall c:
                        calls.Add(c);
                        break;
                }
            }

            // Keep the assistant turn in the history, tool calls and all, so the
            // next request makes sense to the model.
            var assistant = new JsonObject { ["role"] = "assistant", ["content"] = text.Length > 0 ? text.ToString() : null };
            // tool_calls is attached only when there are calls, and content is null when no text
            // arrived.
            if (calls.Count > 0)
            {
                assistant["tool_calls"] = new JsonArray(calls.Select(c => (JsonNode?)new JsonObject
                {
                    ["id"] = c.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments },
                }).ToArray());
            }
            // Added before any call runs, so each tool message below follows the assistant message
            // that carries its tool_call_id.
            history.Add(assistant);

            if (calls.Count == 0)
            {
                // Answering after tools is fine; an empty reply after tools is
                // not, so ask once more for a short summary.
                if (text.ToString().Trim().Length == 0 && usedTools && !nudged)
                {
                    nudged = true;
                    history.Add(new JsonObject
                    {
                        ["role"] = "user",
                        ["content"] = "Termine par un court message : ce que tu as fait, et ce qui reste à faire. N'appelle plus d'outil.",
                    });
                    // This uses a step. If the model replies empty again, nudged is already true
                    // and the run returns.
                    continue;
                }
                return;
            }

            // Calls run strictly in the order the model listed them, each awaited before the next.
            usedTools = true;
            foreach (var call in calls)
            {
                JsonObject args;
                try
                {
                    // Malformed or non-object arguments, such as "[]" or "null", become an empty
                    // object, so every Arg lookup yields "" and those empty strings are forwarded
                    // as they are.
                    args = JsonNode.Parse(call.Arguments) as JsonObject ?? new JsonObject();
                }
                catch (System.Text.Json.JsonException)
                {
                    args = new JsonObject();
                }
                // The same ToolUse is passed to onToolStart, approve and onToolDone, so the caller
                // sees identical arguments throughout.
                var use = new ToolUse(call.Id, call.Name, args);
                onToolStart(use);

                bool ok = true;
                string output;
                try
                {
                    // Putting a third-party asset into the game is the one action
                    // the player must always confirm. We ask, and wait.
                    if (use.Name == "insert_asset" && !await approve(use))
                        throw new BridgeException("L'utilisateur a refusé d'insérer cet asset. Propose une alternative ou continue sans.");

                    output = await ExecuteAsync(use, ct);
                }
                catch (BridgeException e)
                {
                    // The failure goes back to the model as the tool result.
                    ok = false;
                    // A refusal from approve arrives here too, so the model reads it as a failed
                    // tool result.
                    output = e.Message;
                }
                catch (ApiException e)
                {
                    // Failed knowledge requests are also returned to the model. Other exception
                    // types are not caught here and leave RunAsync.
                    ok = false;
                    output = e.Message;
                }

                // Example: a 20,000-character result keeps its first 14,000 characters plus the
                // marker; both the callback and the history get the shortened text.
                if (output.Length > MaxToolChars)
                    output = output[..MaxToolChars] + "\n[... tronqué ...]";

                onToolDone(use, output, ok);
                // The "Erreur : " prefix goes only into the history; onToolDone receives the bare
                // message with ok set to false.
                history.Add(new JsonObject
                {
                    ["role"] = "tool",
                    ["tool_call_id"] = call.Id,
                    ["content"] = ok ? output : "Erreur : " + output,
                });
            }
        }

        // Reached only after MaxSteps requests without a final reply. The notice goes to onText
        // only and is not added to the history.
        onText("\n\nJ'ai atteint la limite d'étapes pour cette demande. Dis-moi de continuer si besoin.");
    }

    /// <summary>
    /// Missing keys and JSON null both give "". A string value comes back without quotes, while
    /// numbers and objects come back as their text, e.g. 5 becomes "5".
    /// </summary>
    private static string Arg(JsonObject a, string name) => a[name]?.ToString() ?? "";

    /// <summary>
    /// Translates one tool call into a bridge command or knowledge request and reduces the reply to
    /// plain text. Missing reply fields give empty or placeholder text rather than an exception.
    /// </summary>
    private async Task<string> ExecuteAsync(ToolUse use, CancellationToken ct)
    {
        var a = use.Args;
        switch (use.Name)
        {
            case "list_children":
            {
                var r = await _bridge.CallAsync("children", new JsonObject { ["path"] = Arg(a, "path") }, ct);
                var sb = new StringBuilder();
                foreach (var c in r?["children"]?.AsArray() ?? new JsonArray())
                    sb.AppendLine($"{c!["name"]} ({c["className"]}) {c["path"]}" + (c["childCount"]?.GetValue<int>() > 0 ? $" [{c["childCount"]} enfants]" : ""));
                // Appends a notice with the total when the bridge reports a truncated list.
                if (r?["truncated"]?.GetValue<bool>() == true) sb.AppendLine($"... {r["total"]} enfants au total, liste tronquée.");
                return sb.Length == 0 ? "(aucun enfant)" : sb.ToString();
            }
            case "read_script":
            {
                var r = await _bridge.CallAsync("read", new JsonObject { ["path"] = Arg(a, "path") }, ct);
                return r?["source"]?.GetValue<string>() ?? "";
            }
            case "write_script":
            {
                var args = new JsonObject { ["path"] = Arg(a, "path"), ["source"] = Arg(a, "source") };
                // className is sent only when the model supplied class_name; otherwise the key is
                // omitted entirely.
                if (a["class_name"] != null) args["className"] = Arg(a, "class_name");
                var r = await _bridge.CallAsync("write", args, ct);
                // The created flag chooses between "Script créé" and "Script modifié", followed by
                // the resulting path.
                return $"{(r?["created"]?.GetValue<bool>() == true ? "Script créé" : "Script modifié")} : {r?["node"]?["path"]}";
            }
            case "create_instance":
            {
                var args = new JsonObject { ["parentPath"] = Arg(a, "parent_path"), ["className"] = Arg(a, "class_name"), ["name"] = Arg(a, "name") };
                // Forwarded only when it is an object, and cloned because the node still belongs
                // to the parsed arguments.
                if (a["properties"] is JsonObject p) args["properties"] = p.DeepClone();
                var r = await _bridge.CallAsync("create", args, ct);
                return $"Créé : {r?["node"]?["path"]} ({r?["node"]?["className"]})";
            }
            case "delete_instance":
            {
                var r = await _bridge.CallAsync("delete", new JsonObject { ["path"] = Arg(a, "path") }, ct);
                return $"Supprimé : {r?["deleted"]}";
            }
            case "rename_instance":
            {
                var r = await _bridge.CallAsync("rename", new JsonObject { ["path"] = Arg(a, "path"), ["name"] = Arg(a, "name") }, ct);
                return $"Renommé : {r?["node"]?["path"]}";
            }
            case "move_instance":
            {
                // The tool's new_parent_path becomes the bridge's parentPath.
                var r = await _bridge.CallAsync("move", new JsonObject { ["path"] = Arg(a, "path"), ["parentPath"] = Arg(a, "new_parent_path") }, ct);
                return $"Déplacé : {r?["node"]?["path"]}";
            }
            case "find_instances":
            {
                var args = new JsonObject { ["query"] = Arg(a, "query") };
                if (a["class_name"] != null) args["className"] = Arg(a, "class_name");
                var r = await _bridge.CallAsync("find", args, ct);
                var sb = new StringBuilder();
                foreach (var n in r?["results"]?.AsArray() ?? new JsonArray())
                    sb.AppendLine($"{n!["path"]} ({n["className"]})");
                return sb.Length == 0 ? "(aucun résultat)" : sb.ToString();
            }
            case "get_properties":
            {
                // names is cloned for the same reason as properties. When it is missing, the key
                // is sent with a null value.
                var r = await _bridge.CallAsync("getprops", new JsonObject { ["path"] = Arg(a, "path"), ["names"] = a["names"]?.DeepClone() }, ct);
                return r?["properties"]?.ToJsonString() ?? "{}";
            }
            case "set_properties":
            {
                var r = await _bridge.CallAsync("setprops", new JsonObject { ["path"] = Arg(a, "path"), ["properties"] = a["properties"]?.DeepClone() }, ct);
                var failed = r?["failed"]?.AsArray();
                // Example: failed ["Size","Foo"] gives "Modifié, sauf : Size, Foo"; an absent or
                // empty list gives "Modifié.".
                return failed is { Count: > 0 } ? "Modifié, sauf : " + string.Join(", ", failed.Select(f => f!.ToString())) : "Modifié.";
            }
            case "search_assets":
            {
                // Both query values are URL-escaped, and at most 12 items are requested.
                var json = await _api.GetKnowledgeAsync($"/api/lormenex/assets?q={Uri.EscapeDataString(Arg(a,"query"))}&kind={Uri.EscapeDataString(Arg(a,"kind"))}&limit=12", ct);
                var sb = new StringBuilder();
                foreach (var item in JsonNode.Parse(json)?["items"]?.AsArray() ?? new())
                    sb.AppendLine($"{item!["id"]} | {item["name"]} | par {item["creator"]}{(item["hasScripts"]?.GetValue<bool>()==true ? " | contient des scripts" : "")}");
                return sb.Length==0 ? "(aucun résultat, essaie d'autres mots-clés)" : sb.ToString();
            }
            case "insert_asset":
            {
                // asset_id is cloned so it keeps its JSON type. Approval has already been obtained
                // in RunAsync before this point is reached.
                var args = new JsonObject { ["assetId"] = a["asset_id"]?.DeepClone(), ["parentPath"] = Arg(a, "parent_path") };
                if (a["name"] != null) args["name"] = Arg(a, "name");
                var r = await _bridge.CallAsync("insert", args, ct);
                var nodes = r?["nodes"]?.AsArray() ?? new JsonArray();
                // Joins the paths of every inserted node; an empty list yields only the prefix.
                return "Asset inséré : " + string.Join(", ", nodes.Select(n => n!["path"]?.ToString()));
            }
            case "load_skill":
            {
                var json = await _api.GetKnowledgeAsync($"/api/lormenex/skill?name={Uri.EscapeDataString(Arg(a, "name"))}", ct);
                return Unwrap(json, "text");
            }
            case "search_docs":
            {
                var json = await _api.GetKnowledgeAsync($"/api/lormenex/docs?q={Uri.EscapeDataString(Arg(a, "query"))}", ct);
                return Unwrap(json, "results");
            }
            case "read_doc":
            {
                var json = await _api.GetKnowledgeAsync($"/api/lormenex/docs?path={Uri.EscapeDataString(Arg(a, "path"))}", ct);
                return Unwrap(json, "text");
            }
            default:
                // Thrown as a BridgeException so that RunAsync reports it to the model instead of
                // ending the run.
                throw new BridgeException("Outil inconnu : " + use.Name);
        }
    }

    /// <summary>
    /// Pulls one field out of a knowledge response. A string field is returned unquoted, any other
    /// field as JSON text, e.g. an array for search_docs. The raw body is returned when the field
    /// is missing, the body parses to null, or parsing fails.
    /// </summary>
    private static string Unwrap(string json, string field)
    {
        try
        {
            var n = JsonNode.Parse(json)?[field];
            if (n is JsonValue v && v.TryGetValue<string>(out var s)) return s;
            return n?.ToJsonString() ?? json;
        }
        catch (System.Text.Json.JsonException) { return json; }
    }
}
