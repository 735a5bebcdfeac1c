/*
 * Holds all window state: sign-in and credits, the Studio bridge link, a lazily loaded explorer
 * tree, open script documents and the chat run. Bridge callbacks arrive on pool threads and are
 * posted to the UI dispatcher before touching any state. Structural tree events are gathered into
 * a set and flushed by a 450 ms debounce timer. Chat sends append to a shared JSON history handed
 * to the agent, whose text, tool and approval callbacks are also posted to the UI thread.
 * StartAsync should follow construction so a stored sign-in gets its account details loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lormenex.Services;

namespace Lormenex.ViewModels;

/// <summary>
/// Tout l'état de la fenêtre : connexion, bridge, explorateur, éditeur,
/// chat. Tout ce qui touche à l'UI passe par Dispatcher.UIThread — les
/// événements du bridge arrivent sur des threads du pool.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    public const string ModelName = "Lormenex Build 1";

    private readonly ApiClient _api;
    private readonly Agent _agent;
    private readonly AuthService _authService = new();
    private readonly Bridge _bridge = new();
    private readonly ClassIcons _icons = new();
    /// <summary>
    /// Conversation messages handed to the agent on each run; SendAsync appends user turns, and
    /// SignOut and NewChat empty it.
    /// </summary>
    private readonly JsonArray _history = new();
    /// <summary>
    /// Cancels the current agent run; Stop, NewChat, SignOut and Shutdown all cancel through it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _signInCts;
    private DispatcherTimer? _flush;
    /// <summary>
    /// A set, so many events on the same parent within one debounce window cause a single reload.
    /// </summary>
    private readonly HashSet<string> _dirtyParents = new();
    /// <summary>
    /// Lets a disconnect show "disconnected" instead of the initial waiting text.
    /// </summary>
    private bool _hasConnectedBefore;

    public MainViewModel()
    {
        _api = new ApiClient(_authService);
        _agent = new Agent(_api, _bridge);
        IsSignedIn = _api.IsSignedIn;
        // HasNoItems is computed, so its change notification must be raised by hand whenever the
        // chat list changes.
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoItems));
        PluginText = PluginInstaller.IsInstalled ? "Plugin installé" : "Plugin non installé";

        _bridge.ConnectionChanged += (connected, info) => Dispatcher.UIThread.Post(() => OnBridgeChanged(connected, info));
        _bridge.StudioChanged += e => Dispatcher.UIThread.Post(() => OnStudioEvent(e));
        // When the bridge cannot start, the status text explains that the port is taken, and no
        // connection events will follow.
        if (!_bridge.Start())
            BridgeText = "Le port de liaison est déjà utilisé (une autre fenêtre Lormenex ?)";
    }

    public async Task StartAsync()
    {
        if (IsSignedIn) await RefreshAccountAsync();
    }

    // --- connexion -----------------------------------------------------------

    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private bool _isSigningIn;
    [ObservableProperty] private string _signInError = "";
    [ObservableProperty] private string _accountText = "";
    [ObservableProperty] private string _creditsText = "";
    [ObservableProperty] private bool _bridgeConnected;
    [ObservableProperty] private string _bridgeText = "En attente du plugin Roblox Studio";
    [ObservableProperty] private string _placeName = "";
    [ObservableProperty] private string _pluginText = "";

    private async Task RefreshAccountAsync()
    {
        // A default token means this request cannot be cancelled.
        var account = await _api.GetAccountAsync(default);
        // Without account data, only the email from the current session is shown and the credits
        // text keeps its previous value.
        if (account == null)
        {
            AccountText = _api.Current?.Email ?? "";
            return;
        }
        AccountText = account.Email;
        // N0 adds group separators; where the culture groups with commas, 12345 gives "12,345",
        // then "12 345" after the replace.
        CreditsText = account.Unlimited ? "Crédits illimités" : $"{account.Credits:N0} crédits".Replace(',', ' ');
        if (!account.ModelReady)
            CreditsText += " · modèle en préparation";
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        IsSigningIn = true;
        SignInError = "";
        // A fresh source for each attempt, so CancelSignIn stops only the pending one.
        _signInCts = new CancellationTokenSource();
        try
        {
            // The callback opens the sign-in URL in the default browser; a null key means the wait
            // ran out.
            var key = await _api.SignInAsync(
                url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
                _signInCts.Token);
            if (key == null) { SignInError = "La connexion a expiré. Réessaie."; return; }
            IsSignedIn = true;
            await RefreshAccountAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or ApiException)
        {
            SignInError = "Impossible de joindre Cytenex. Vérifie ta connexion.";
        }
        finally { IsSigningIn = false; }
    }

    [RelayCommand]
    private void CancelSignIn() => _signInCts?.Cancel();

    [RelayCommand]
    private void SignOut()
    {
        // The running agent is cancelled before its history and chat items are cleared.
        _runCts?.Cancel();
        _api.SignOut();
        IsSignedIn = false;
        AccountText = "";
        CreditsText = "";
        Items.Clear();
        _history.Clear();
    }

    [RelayCommand]
    private void OpenAccount() =>
        Process.Start(new ProcessStartInfo(ApiClient.BaseUrl + "/account") { UseShellExecute = true });

    [RelayCommand]
    private void InstallPlugin()
    {
        try
        {
            PluginInstaller.Install();
            PluginText = "Plugin installé : redémarre Roblox Studio";
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            PluginText = "Installation impossible : " + e.Message;
        }
    }

    // --- bridge / Studio -----------------------------------------------------

    private void OnBridgeChanged(bool connected, string? info)
    {
        // Runs on the UI thread. When connected, info carries the place name and the roots load in
        // the background.
        BridgeConnected = connected;
        if (connected)
        {
            _hasConnectedBefore = true;
            PlaceName = info ?? "";
            BridgeText = "Studio connecté · " + info;
            _ = LoadRootsAsync();
        }
        else
        {
            // A message supplied with the disconnect takes precedence over the default texts.
            BridgeText = info ?? (_hasConnectedBefore ? "Studio déconnecté" : "En attente du plugin Roblox Studio");
            PlaceName = "";
            Roots.Clear();
            ShowEmptyExplorer = true;
        }
    }

    /// <summary>
    /// Missing JSON fields fall back to defaults; the callback lets a node ask for its own
    /// children, for example when it is expanded.
    /// </summary>
    private NodeVm MakeNode(JsonNode n) => new(
        n["id"]?.GetValue<string>() ?? "",
        n["name"]?.GetValue<string>() ?? "?",
        n["className"]?.GetValue<string>() ?? "",
        n["path"]?.GetValue<string>() ?? "",
        n["childCount"]?.GetValue<int>() ?? 0,
        n["isScript"]?.GetValue<bool>() ?? false,
        _icons.For(n["className"]?.GetValue<string>() ?? ""),
        node => _ = LoadChildrenAsync(node));

    /// <summary>
    /// On a bridge error the previous roots stay in place and the error is swallowed.
    /// </summary>
    private async Task LoadRootsAsync()
    {
        try
        {
            var result = await _bridge.CallAsync("roots", new JsonObject());
            Roots.Clear();
            foreach (var n in result?["nodes"]?.AsArray() ?? new JsonArray())
                Roots.Add(MakeNode(n!));
            ShowEmptyExplorer = Roots.Count == 0;
        }
        catch (BridgeException) { }
    }

    /// <summary>Remplace une fois pour toutes le placeholder de la flèche.</summary>
    private async Task LoadChildrenAsync(NodeVm node)
    {
        try
        {
            JsonNode? result = await _bridge.CallAsync("children", new JsonObject { ["path"] = node.Path });
            SyncChildren(node, result?["children"]?.AsArray());
            node.Loaded = true;
        }
        catch (BridgeException)
        {
            node.Loaded = false;
        }
    }

    /// <summary>
    /// Remplace la liste sans recréer les nœuds inchangés : les nœuds encore
    /// présents gardent leur état (ouvert/fermé), les renommés ou vidés
    /// repartent à zéro.
    /// </summary>
    private void SyncChildren(NodeVm parent, JsonArray? fresh)
    {
        var kept = new List<NodeVm>();
        var existing = parent.Children.Where(c => !c.IsPlaceholder).ToDictionary(c => c.Id);
        foreach (var n in fresh ?? new JsonArray())
        {
            var id = n!["id"]?.GetValue<string>() ?? "";
            if (existing.TryGetValue(id, out var node)
                && node.Name == (n["name"]?.GetValue<string>() ?? node.Name)
                && node.ChildCount == (n["childCount"]?.GetValue<int>() ?? 0))
            {
                kept.Add(node);
            }
            else kept.Add(MakeNode(n!));
        }
        parent.Children.Clear();
        foreach (var c in kept) parent.Children.Add(c);
        // The count follows the real list, so a parent whose children all vanished shows no arrow.
        parent.ChildCount = kept.Count;
    }

    /// <summary>
    /// Depth-first search over the roots and loaded children, skipping placeholders; the first
    /// match wins.
    /// </summary>
    private NodeVm? FindNode(string id, IEnumerable<NodeVm>? from = null)
    {
        foreach (var n in from ?? Roots)
        {
            if (n.Id == id) return n;
            if (FindNode(id, n.Children.Where(c => !c.IsPlaceholder)) is { } found) return found;
        }
        return null;
    }

    // --- changements mis en avant par Studio --------------------------------

    private void OnStudioEvent(StudioEvent e)
    {
        // A "changed" event only refreshes the matching open document; every other kind counts as
        // a tree change.
        if (e.Kind == "changed")
        {
            // Vue ouverte : on recharge/signale sans attendre. Fermée : tant
            // pis, le contenu revient à l'ouverture du doc.
            var open = Docs.FirstOrDefault(d => d.Path == e.Path);
            if (open != null) _ = ReloadDocAsync(open);
            return;
        }
        // Events with no parent id still restart the timer without marking anything.
        if (e.ParentId != null) _dirtyParents.Add(e.ParentId);
        _flush ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // Removing the handler before adding it keeps exactly one subscription across calls.
        _flush.Tick -= FlushTree;
        _flush.Tick += FlushTree;
        // Stop then Start restarts the countdown: a burst of events flushes once, 450 ms after the
        // last one.
        _flush.Stop();
        _flush.Start();
    }

    /// <summary>
    /// async void because it is a timer event handler; stopping the timer first makes each burst
    /// flush once.
    /// </summary>
    private async void FlushTree(object? sender, EventArgs e)
    {
        _flush?.Stop();
        // A snapshot is taken and the set cleared, so events that arrive during the awaits below
        // go to the next batch.
        var dirty = _dirtyParents.ToArray();
        _dirtyParents.Clear();
        foreach (var id in dirty)
        {
            if (FindNode(id) is not { } node) continue;
            // Expanded nodes are refetched; an unexpanded node that looked childless gets an inert
            // "…" placeholder with an empty id, so its expand arrow appears.
            if (node.Loaded) await LoadChildrenAsync(node);
            // non dépliée : seul le marqueur "a des enfants" doit apparaître
            else if (node.ChildCount == 0 && node.Children.Count == 0)
                node.Children.Add(new NodeVm("", "…", "", "", 0, false, _icons.For(""), _ => { }));
        }
    }

    // --- explorateur ---------------------------------------------------------

    public ObservableCollection<NodeVm> Roots { get; } = [];
    [ObservableProperty] private bool _showEmptyExplorer = true;

    public async Task OpenNodeAsync(NodeVm node)
    {
        // Only script nodes open in the editor.
        if (!node.IsScript) return;
        await OpenScriptAsync(node.Path, node.ClassName);
    }

    public async Task OpenScriptAsync(string path, string? className = null)
    {
        var existing = Docs.FirstOrDefault(d => d.Path == path);
        // An already open document is just selected, not read again.
        if (existing != null) { SelectedDoc = existing; return; }
        try
        {
            var r = await _bridge.CallAsync("read", new JsonObject { ["path"] = path });
            // A class name passed by the caller wins over the bridge's, with "Script" as the last
            // fallback; the title falls back to the last path segment, "Workspace/Foo" giving
            // "Foo".
            var cls = className ?? r?["node"]?["className"]?.GetValue<string>() ?? "Script";
            var doc = new DocVm(path,
                r?["node"]?["name"]?.GetValue<string>() ?? path.Split('/').Last(),
                cls, _icons.For(cls),
                r?["source"]?.GetValue<string>() ?? "");
            Docs.Add(doc);
            SelectedDoc = doc;
        }
        catch (BridgeException ex)
        {
            // Bridge errors are reported in the chat list.
            Items.Add(new AssistantItem { Text = ex.Message, IsError = true });
        }
    }

    private async Task ReloadDocAsync(DocVm doc)
    {
        try
        {
            var r = await _bridge.CallAsync("read", new JsonObject { ["path"] = doc.Path });
            var source = r?["source"]?.GetValue<string>() ?? "";
            // Skipped when nothing changed, or when the user has unsaved edits, so they are not
            // overwritten.
            if (source == doc.Remote || doc.IsDirty) return;
            doc.ApplyRemote(source);
        }
        catch (BridgeException) { }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedDoc is not { } doc) return;
        try
        {
            // The text is captured before the await, so Remote records exactly what was sent even
            // if typing goes on meanwhile.
            var text = doc.Document.Text;
            await _bridge.CallAsync("write", new JsonObject
            {
                ["path"] = doc.Path,
                ["source"] = text,
            });
            doc.Remote = text;
            doc.IsDirty = false;
        }
        catch (BridgeException ex)
        {
            Items.Add(new AssistantItem { Text = ex.Message, IsError = true });
        }
    }

    [RelayCommand]
    private void CloseDoc(DocVm doc)
    {
        // The index is taken before removal. Closing the selected tab at index 2 of 3 leaves 2
        // docs, and Min(2, 1) selects the new last tab.
        var index = Docs.IndexOf(doc);
        Docs.Remove(doc);
        if (SelectedDoc == doc)
            SelectedDoc = Docs.Count == 0 ? null : Docs[Math.Min(index, Docs.Count - 1)];
    }

    [RelayCommand]
    private async Task RefreshExplorerAsync()
    {
        if (BridgeConnected) await LoadRootsAsync();
    }

    // --- chat ----------------------------------------------------------------

    public ObservableCollection<ChatItem> Items { get; } = [];
    [ObservableProperty] private string _input = "";
    [ObservableProperty] private bool _isBusy;

    public bool HasNoItems => Items.Count == 0;

    /// <summary>
    /// Each input it reads has a partial change hook below that re-raises CanSend.
    /// </summary>
    public bool CanSend => !IsBusy && IsSignedIn && !string.IsNullOrWhiteSpace(Input);
    partial void OnIsSignedInChanged(bool value) => OnPropertyChanged(nameof(CanSend));
    partial void OnInputChanged(string value) => OnPropertyChanged(nameof(CanSend));
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanSend));

    [RelayCommand]
    private void NewChat()
    {
        _runCts?.Cancel();
        Items.Clear();
        _history.Clear();
    }

    [RelayCommand]
    private void Stop() => _runCts?.Cancel();

    [RelayCommand]
    private async Task SendAsync()
    {
        var text = Input.Trim();
        // Blank input, or a send while a run is active, is ignored.
        if (text.Length == 0 || IsBusy) return;
        Input = "";
        IsBusy = true;
        Items.Add(new UserItem(text));
        _history.Add(new JsonObject { ["role"] = "user", ["content"] = text });
        _runCts = new CancellationTokenSource();
        // State shared by the callbacks; each callback is posted to the UI thread, so they never
        // run concurrently.
        AssistantItem? current = null;
        ActivityItem? activity = null;
        var activities = new Dictionary<string, ActivityItem>();
        try
        {
            await _agent.RunAsync(_history,
                // texte du modèle : apparaît et s'allonge en direct.
                onText: delta => Dispatcher.UIThread.Post(() =>
                {
                    // current is reset at each tool start, so text that follows a tool goes into a
                    // new bubble.
                    if (current == null)
                    {
                        current = new AssistantItem();
                        Items.Add(current);
                    }
                    current.Text += delta;
                }),
                // ligne d'activité en cours, puis passe au check.
                onToolStart: use => Dispatcher.UIThread.Post(() =>
                {
                    current = null;
                    var (label, detail, icon) = use.Describe();
                    activity = new ActivityItem { Label = label, Detail = detail, IconKey = icon, Status = "running" };
                    // Keyed by tool use id, so the completion updates the right activity row.
                    activities[use.Id] = activity;
                    Items.Add(activity);
                }),
                onToolDone: (use, result, ok) => Dispatcher.UIThread.Post(() =>
                {
                    if (activities.TryGetValue(use.Id, out var a)) a.Status = ok ? "done" : "error";
                    // Started without awaiting; a successfully written script is opened or
                    // refreshed.
                    if (ok && use.Name == "write_script" && use.Path is { } p) OpenOrRefreshAsync(p);
                }),
                approve: use => AskAsync(use),
                ct: _runCts.Token);
        }
        catch (OperationCanceledException) { }
        catch (ApiException ex)
        {
            Items.Add(new AssistantItem { Text = ex.Message, IsError = true });
        }
        catch (System.Net.Http.HttpRequestException)
        {
            Items.Add(new AssistantItem { Text = "Impossible de joindre Lormenex. Vérifie ta connexion.", IsError = true });
        }
        finally
        {
            // une carte d'approbation laissée ouverte (annulation, erreur)
            // ne doit pas bloquer toute l'utilisation des outils par la suite.
            foreach (var a in Items.OfType<ActivityItem>().Where(a => a.Status == "running"))
                a.Status = "done";
            foreach (var a in Items.OfType<ApprovalItem>().Where(a => a.State == "pending"))
            {
                a.State = "denied";
                // TrySetResult does nothing if the user already decided.
                a.Decision.TrySetResult(false);
            }
            IsBusy = false;
            // Credits are refreshed in the background after every run.
            _ = RefreshAccountAsync();
        }
    }

    /// <summary>
    /// Demande d'approbation pour un asset : la carte s'affiche, l'agent
    /// attend ta décision.
    /// </summary>
    private Task<bool> AskAsync(ToolUse use)
    {
        // Can be called off the UI thread: the card is built here and only added through the
        // dispatcher. The returned task completes on Allow, Deny or when SendAsync ends.
        var item = new ApprovalItem
        {
            Title = use.Args["name"]?.GetValue<string>() ?? "Asset",
            Detail = $"Asset {use.Args["asset_id"]} · vers {use.Args["parent_path"]}",
            Reason = use.Args["reason"]?.GetValue<string>() ?? "",
        };
        Dispatcher.UIThread.Post(() => Items.Add(item));
        return item.Decision.Task;
    }

    [RelayCommand]
    private void Allow(ApprovalItem item)
    {
        // TrySetResult ignores a second decision on an already settled card.
        item.State = "allowed";
        item.Decision.TrySetResult(true);
    }

    [RelayCommand]
    private void Deny(ApprovalItem item)
    {
        item.State = "denied";
        item.Decision.TrySetResult(false);
    }

    /// <summary>
    /// Un script vient d'être écrit : s'il est ouvert on recharge, sinon on
    /// l'ouvre — le changement est mis en avant.
    /// </summary>
    private async Task OpenOrRefreshAsync(string path)
    {
        if (Docs.FirstOrDefault(d => d.Path == path) is { } doc)
        {
            SelectedDoc = doc;
            // IsDirty is cleared first so ReloadDocAsync does not skip, which replaces any unsaved
            // local edits with the script just written.
            doc.IsDirty = false;
            await ReloadDocAsync(doc);
        }
        else await OpenScriptAsync(path);
    }

    // --- éditeur -------------------------------------------------------------

    public ObservableCollection<DocVm> Docs { get; } = [];
    [ObservableProperty] private DocVm? _selectedDoc;

    /// <summary>
    /// Cancels any agent run and disposes the bridge, which owns the listening port.
    /// </summary>
    public void Shutdown()
    {
        _runCts?.Cancel();
        _bridge.Dispose();
    }
}
