/*
 * Talks to the studio's cloud service over one shared HttpClient, holding a bearer session that
 * starts from AuthService.Load and is written back through AuthService.Save whenever sign-in or a
 * refresh changes it. SignInAsync gets a session by browser pairing: it reserves a code, hands the
 * link to a caller-supplied opener, then polls until approval. The account, knowledge and chat
 * calls go through SendAsync, which attaches the access token and, on a 401, refreshes the tokens
 * once and replays the request from its factory. ChatAsync reads server-sent events and turns them
 * into text, tool-call and end events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Lormenex.Services;

/// <summary>Client du service cloud du studio, avec session appairée par navigateur.</summary>
public sealed class ApiClient
{
    /// <summary>
    /// Trailing slashes are trimmed so that paths starting with "/" can be appended without
    /// doubling the separator.
    /// </summary>
    public static readonly string BaseUrl =
        (Environment.GetEnvironmentVariable("LORMENEX_API_URL") ?? "https://service.example").TrimEnd('/');

    private readonly AuthService _auth;
    /// <summary>
    /// Null means signed out; RefreshAsync updates this same object in place, so Current hands out
    /// a live reference.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// With no client timeout, only the cancellation tokens end a request, so long chat streams are
    /// not cut off at HttpClient's default of 100 seconds.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    public ApiClient(AuthService auth)
    {
        _auth = auth;
        _session = auth.Load();
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GaldeRa/1.0");
    }

    public bool IsSignedIn => _session != null;

    public Session? Current => _session;

    public void SignOut()
    {
        _session = null;
        _auth.Clear();
    }

    private static string Str(JsonElement e, string name)
    {
        // Missing or non-string properties yield "" instead of throwing, so partial JSON gives
        // empty fields rather than exceptions.
        if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return "";
        return value.GetString() ?? "";
    }

    /// <summary>Appairage navigateur : le studio ouvre la page de reliaison, puis interroge
    /// l'attente jusqu'à être approuvé ou annulé. Aucune création de compte côté application.</summary>
    public async Task<Session?> SignInAsync(Action<string> openUrl, CancellationToken ct)
    {
        // 1. Le studio réserve un code auprès du service, puis ouvre la page de reliaison.
        using var start = await _http.PostAsync(BaseUrl + "/api/ide/device/start",
            new StringContent("{}", Encoding.UTF8, "application/json"), ct);
        start.EnsureSuccessStatusCode();
        using var startDoc = JsonDocument.Parse(await start.Content.ReadAsStringAsync(ct));
        // A JSON null code ends up here as an ApiException, while a missing "code" property makes
        // GetProperty throw instead.
        var code = startDoc.RootElement.GetProperty("code").GetString()
                   ?? throw new ApiException("Code de connexion absent.", HttpStatusCode.BadGateway);
        openUrl(BaseUrl + "/auth/ide-connect?code=" + code);

        // 2. Le studio interroge l'attente jusqu'à l'approbation du compte connecté dans le navigateur.
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before each poll and throws once ct is cancelled, so cancelling ends
            // sign-in with an exception rather than null.
            await Task.Delay(2000, ct);

            using var poll = await _http.GetAsync(BaseUrl + "/api/ide/device/poll?code=" + code, ct);
            // A failed HTTP response counts as "not yet" and is retried on the next tick.
            if (!poll.IsSuccessStatusCode) continue;

            using var doc = JsonDocument.Parse(await poll.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var status = Str(root, "status");
            if (status == "expired" || status == "missing") return null;
            // Any status other than approved, expired or missing, including an empty one, keeps
            // the loop waiting.
            if (status != "approved") continue;

            _session = new Session
            {
                Access = Str(root, "access_token"),
                Refresh = Str(root, "refresh_token"),
                Email = Str(root, "user_email"),
                Name = Str(root, "user_name"),
                Avatar = root.TryGetProperty("user_avatar", out var av)
                    && av.ValueKind == JsonValueKind.String ? av.GetString() : null,
            };
            _auth.Save(_session);
            return _session;
        }
        return null;
    }

    /// <summary>
    /// The factory builds a fresh request on each call because an HttpRequestMessage cannot be sent
    /// twice; stream selects headers-only completion so the body can be read as it arrives.
    /// </summary>
    private async Task<HttpResponseMessage> SendOnceAsync(Func<HttpRequestMessage> make, bool stream, CancellationToken ct)
    {
        var request = make();
        if (_session != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.Access);
        return await _http.SendAsync(request,
            stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct);
    }

    private async Task<bool> RefreshAsync(CancellationToken ct)
    {
        // With no stored refresh token there is nothing to exchange, so the caller's 401 becomes a
        // session-expired error.
        if (_session == null || string.IsNullOrEmpty(_session.Refresh))
            return false;

        // This goes through the raw client rather than SendAsync, so no bearer header is attached
        // and a 401 here cannot lead to another refresh.
        using var res = await _http.PostAsync(BaseUrl + "/api/ide/refresh",
            new StringContent(JsonSerializer.Serialize(new { refresh_token = _session.Refresh }),
                Encoding.UTF8, "application/json"), ct);
        if (!res.IsSuccessStatusCode)
            return false;

        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var access = Str(doc.RootElement, "access_token");
        if (string.IsNullOrEmpty(access))
            return false;
        _session.Access = access;
        var refresh = Str(doc.RootElement, "refresh_token");
        // An absent refresh token in the reply leaves the stored one in place.
        if (!string.IsNullOrEmpty(refresh))
            _session.Refresh = refresh;
        _auth.Save(_session);
        return true;
    }

    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, bool stream, CancellationToken ct)
    {
        var res = await SendOnceAsync(make, stream, ct);
        // Only a 401 triggers a refresh; any other failure status is returned for the caller to
        // inspect.
        if (res.StatusCode != HttpStatusCode.Unauthorized)
            return res;
        res.Dispose();
        if (!await RefreshAsync(ct))
            throw new ApiException("Session expirée. Reconnecte-toi.", HttpStatusCode.Unauthorized);
        // The replayed response is returned as it is, even if it is another 401, so each call
        // makes at most one refresh.
        return await SendOnceAsync(make, stream, ct);
    }

    private static async Task<ApiException> ErrorFrom(HttpResponseMessage res, CancellationToken ct)
    {
        var body = await res.Content.ReadAsStringAsync(ct);
        // This fallback text, for example "Erreur 429", is used when the body has no usable error
        // field.
        var message = $"Erreur {(int)res.StatusCode}";
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Both {"error":"text"} and {"error":{"message":"text"}} are accepted; a default
            // JsonElement has kind Undefined and matches neither branch.
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e : default;
            if (error.ValueKind == JsonValueKind.String)
                message = error.GetString() ?? message;
            else if (error.ValueKind == JsonValueKind.Object
                     && error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                message = m.GetString() ?? message;
        }
        catch (JsonException)
        {
        }
        return new ApiException(message, res.StatusCode);
    }

    public async Task<Account?> GetAccountAsync(CancellationToken ct = default)
    {
        try
        {
            using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/lormenex/me"), false, ct);
            if (!res.IsSuccessStatusCode)
                return null;

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // Credits stays null when the field is absent or not a number.
            double? credits = root.TryGetProperty("credits", out var c) && c.ValueKind == JsonValueKind.Number
                ? c.GetDouble()
                : null;
            // Unlimited is set only when the field is literally true, costPerReply falls back to 2
            // when missing, and modelReady is true unless it is explicitly false.
            return new Account(
                Str(root, "email"),
                Str(root, "plan"),
                credits,
                root.TryGetProperty("unlimited", out var unlimited) && unlimited.ValueKind == JsonValueKind.True,
                Str(root, "model"),
                root.TryGetProperty("costPerReply", out var cost) && cost.ValueKind == JsonValueKind.Number ? cost.GetInt32() : 2,
                !root.TryGetProperty("modelReady", out var ready) || ready.ValueKind != JsonValueKind.False);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or ApiException)
        {
            // Network errors, timeouts or cancellation, bad JSON and a failed refresh all map to a
            // null account.
            return null;
        }
    }

    public async Task<string> GetKnowledgeAsync(string url, CancellationToken ct)
    {
        // The url is joined directly onto BaseUrl, so it has to be a service path starting with
        // "/".
        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, BaseUrl + url), false, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        // Error statuses come back as readable text rather than an exception; only SendAsync's
        // session-expired error is thrown.
        if (!res.IsSuccessStatusCode)
            return $"Introuvable ({(int)res.StatusCode}).";
        return text;
    }

    public async IAsyncEnumerable<ChatEvent> ChatAsync(JsonArray messages, JsonArray tools,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The arrays are copied through their JSON text because a JsonNode that already has a
        // parent cannot be added to another one, and the caller keeps its own arrays.
        var body = new JsonObject
        {
            ["messages"] = JsonNode.Parse(messages.ToJsonString()),
            ["tools"] = JsonNode.Parse(tools.ToJsonString()),
            ["tool_choice"] = "auto",
            ["stream"] = true,
        };

        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/lormenex/chat")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        }, true, ct);
        if (!res.IsSuccessStatusCode)
            throw await ErrorFrom(res, ct);

        // Tool-call fragments arrive split across chunks; they are merged by index, and the sorted
        // keys make the calls come out in index order.
        var calls = new SortedDictionary<int, (string Id, string Name, StringBuilder Args)>();
        string? finishReason = null;

        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(ct);
            if (line == null) break;
            // Only SSE data lines are used; event names, comments and blank separators are
            // skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

            var data = line.Substring(5).Trim();
            // The "[DONE]" sentinel is skipped rather than breaking the loop, so reading stops
            // only at the end of the stream.
            if (data.Length == 0 || data == "[DONE]") continue;

            JsonElement chunk;
            // Parsing sits in its own try because C# forbids yield return inside a try that has a
            // catch; Clone keeps the element valid after the document is disposed.
            try
            {
                using var doc = JsonDocument.Parse(data);
                chunk = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }

            if (!chunk.TryGetProperty("choices", out var choices)
                || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                continue;

            var choice = choices[0];
            // The last finish_reason seen wins and is reported in StreamEnd.
            if (choice.TryGetProperty("finish_reason", out var finish) && finish.ValueKind == JsonValueKind.String)
                finishReason = finish.GetString();

            if (!choice.TryGetProperty("delta", out var delta)) continue;

            if (delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
            {
                var text = content.GetString();
                // Text is yielded at once, while tool calls are held back until the stream ends.
                if (!string.IsNullOrEmpty(text))
                    yield return new TextDelta(text);
            }

            if (delta.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in toolCalls.EnumerateArray())
                {
                    // A fragment without an index opens a new slot at calls.Count.
                    var index = item.TryGetProperty("index", out var ix) && ix.ValueKind == JsonValueKind.Number
                        ? ix.GetInt32()
                        : calls.Count;
                    // The tuple is a value copy, so Name and Id changes last only once it is
                    // written back below, while Args is a shared StringBuilder; for example, index
                    // 0 with name f and arguments '{"a"' followed by index 0 with ':1}' gives f
                    // with '{"a":1}'.
                    if (!calls.TryGetValue(index, out var call))
                        call = ("", "", new StringBuilder());

                    var id = Str(item, "id");
                    if (item.TryGetProperty("function", out var function))
                    {
                        var name = Str(function, "name");
                        if (!string.IsNullOrEmpty(name))
                            call.Name = name;
                        if (function.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.String)
                            call.Args.Append(args.GetString());
                    }
                    if (!string.IsNullOrEmpty(id))
                        call.Id = id;
                    calls[index] = call;
                }
            }
        }

        foreach (var (_, pending) in calls)
        {
            // Slots that never received a name are dropped.
            if (string.IsNullOrEmpty(pending.Name)) continue;
            // A missing id becomes "call_" plus the first 15 hex digits of a new GUID, 20
            // characters in all.
            var callId = string.IsNullOrEmpty(pending.Id)
                ? $"call_{Guid.NewGuid():N}".Substring(0, 20)
                : pending.Id;
            yield return new ToolCall(callId, pending.Name, pending.Args.Length == 0 ? "{}" : pending.Args.ToString());
        }

        // StreamEnd is yielded last, after every tool call.
        yield return new StreamEnd(finishReason);
    }
}
