using System;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lormenex.ViewModels;

/// <summary>
/// Un nœud de l'Explorer. Les enfants sont créés à la demande : un nœud ayant des
/// enfants expose d'abord un placeholder, puis charge la liste réelle à la première
/// expansion (<see cref="Loaded"/>).
/// </summary>
public sealed partial class NodeVm : ObservableObject
{
    public string Id { get; }
    public string ClassName { get; }
    public string Path { get; }
    public bool IsScript { get; }
    public Bitmap? Icon { get; }
    public ObservableCollection<NodeVm> Children { get; } = new();

    [ObservableProperty] private string _name;
    [ObservableProperty] private int _childCount;
    [ObservableProperty] private bool _isExpanded;

    /// <summary>Vrai pour la ligne factice affichée avant le chargement réel des enfants.</summary>
    public bool IsPlaceholder { get; }
    public bool Loaded { get; set; }

    private readonly Action<NodeVm> _load;

    public NodeVm(string id, string name, string className, string path,
                  int childCount, bool isScript, Bitmap? icon, Action<NodeVm> load)
    {
        Id = id;
        _name = name;
        ClassName = className;
        Path = path;
        _childCount = childCount;
        IsScript = isScript;
        Icon = icon;
        _load = load;
        // A single placeholder child makes the row expandable before any real children are
        // fetched.
        if (childCount > 0)
            Children.Add(Placeholder(icon));
    }

    /// <summary>
    /// A count of zero means a placeholder never gets a placeholder of its own. Its loader does
    /// nothing.
    /// </summary>
    private NodeVm(Bitmap? icon) : this("", "…", "", "", 0, false, icon, _ => { }) => IsPlaceholder = true;

    private static NodeVm Placeholder(Bitmap? icon) => new(icon);

    partial void OnIsExpandedChanged(bool value)
    {
        // Collapsing does nothing. Every expansion calls the loader again for as long as Loaded
        // stays false, and nothing here sets it.
        if (value && !Loaded && !IsPlaceholder)
            _load(this);
    }
}
