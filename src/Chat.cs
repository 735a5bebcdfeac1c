using CommunityToolkit.Mvvm.ComponentModel;

namespace Lormenex;

/// <summary>
/// Un element du fil de messages.
/// </summary>
public abstract class ChatItem : ObservableObject;

public sealed class UserItem : ChatItem
{
    public UserItem(string text) => Text = text;
    public string Text { get; }
}
