using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lormenex;

/// <summary>A visible reply from Lormenex (streamed markdown), or an error banner.</summary>
public sealed partial class AssistantItem : ChatItem
{
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private bool _isError;
}

/// <summary>
/// A status chip for one of Lormenex's OWN actions — shown when an action runs and
/// updated as it finishes. Rendered as a quiet inline activity line.
/// </summary>
public sealed partial class ActivityItem : ChatItem
{
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string? _detail;
    /// <summary>Icon key: globe | phone | gamepad | search | file | terminal | spark | check | trash | folder.</summary>
    [ObservableProperty] private string _iconKey = "spark";
    /// <summary>running | done | error.</summary>
    [ObservableProperty] private string _status = "running";
}

/// <summary>Approval card state (pending until the user answers).</summary>
public sealed partial class ApprovalItem : ChatItem
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Reason { get; init; } = "";
    public TaskCompletionSource<bool> Decision { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    [ObservableProperty] private string _state = "pending"; // pending | allowed | denied
}
