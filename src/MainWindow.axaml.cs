/*
 * Code-behind for the main window that connects a MainViewModel to the tree, tabs, chat list and
 * code editor. The constructor sets item templates, loads a syntax highlighting definition,
 * watches view-model property changes and hooks keys: Enter in the composer sends and Ctrl+S in
 * the editor saves. While the view model is busy, a timer keeps the chat scrolled to the end.
 * Opening the window starts the view model and closing it shuts it down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using System;
using System.Xml;
using Lormenex.ViewModels;
using TextBox = Avalonia.Controls.TextBox;

namespace Lormenex;

public sealed partial class MainWindow : Window
{
	private readonly MainViewModel _vm = new();
	/// <summary>
	/// Runs only while IsBusy is true, so growing replies stay in view every 250 ms.
	/// </summary>
	private readonly DispatcherTimer _scroll = new() { Interval = TimeSpan.FromMilliseconds(250) };

	public MainWindow()
	{
		InitializeComponent();
		DataContext = _vm;

		// les gabarits de MainWindow.Templates.cs et MainWindow.AssetRequest.cs, confiés à leurs contrôles
		Tree.ItemTemplate = new FuncTreeDataTemplate<NodeVm>((node, _) => IconNameTemplate.Build(node)!, node => node.Children);
		DocTabs.ItemsPanel = DocTabsPanel;
		DocTabs.ItemTemplate = DocTabTemplate;
		Messages.ItemsPanel = MessagesPanel;
		Messages.DataTemplates.Add(new FuncDataTemplate<UserItem>((item, _) => UserBubbleTemplate.Build(item)!));
		Messages.DataTemplates.Add(new FuncDataTemplate<ApprovalItem>((_, _) => BuildAssetRequestItem()));
		Messages.DataTemplates.Add(new FuncDataTemplate<AssistantItem>((item, _) => item.IsError ? ErrorBanner(item) : AssistantBubbleTemplate.Build(item)!));

		// Only malformed XML or an invalid definition is swallowed, which leaves the editor
		// without highlighting; other errors propagate.
		try
		{
			using var stream = AssetLoader.Open(new Uri("avares://GaldeRa/Assets/Luau.xshd"));
			using var xml = XmlReader.Create(stream);
			Editor.SyntaxHighlighting = HighlightingLoader.Load(xml, HighlightingManager.Instance);
		}
		catch (Exception ex) when (ex is XmlException or HighlightingDefinitionInvalidException) { }

		_vm.PropertyChanged += OnVmChanged;

		// Tunnel routing lets this handler see Enter before the TextBox inserts a newline.
		Composer.AddHandler(KeyDownEvent, OnComposerKeyDown, RoutingStrategies.Tunnel);

		Editor.KeyDown += (_, e) =>
		{
			if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
			{
				_vm.SaveCommand.Execute(null);
				e.Handled = true;
			}
		};

		_scroll.Tick += (_, _) => ChatScroll.ScrollToEnd();
		Opened += async (_, _) => await _vm.StartAsync();
		Closing += (_, _) => _vm.Shutdown();
	}

	private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// With no selected tab, the editor gets a fresh empty document instead of null.
		if (e.PropertyName == nameof(MainViewModel.SelectedDoc))
			Editor.Document = _vm.SelectedDoc?.Document ?? new TextDocument();
		else if (e.PropertyName == nameof(MainViewModel.IsBusy))
		{
			if (_vm.IsBusy) _scroll.Start();
			else { _scroll.Stop(); Dispatcher.UIThread.Post(ChatScroll.ScrollToEnd, DispatcherPriority.Background); }
		}
	}

	private async void OnTreeDoubleTapped(object? sender, TappedEventArgs e)
	{
		if (Tree.SelectedItem is NodeVm node)
			await _vm.OpenNodeAsync(node);
	}

	// une réponse en erreur s'affiche en bandeau
	private static Control ErrorBanner(AssistantItem item) => new Border
	{
		Background = new SolidColorBrush(Color.Parse("#33E5484D")),
		CornerRadius = new CornerRadius(8),
		Padding = new Thickness(10, 8),
		Child = new SelectableTextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Salmon },
	};

	private void OnComposerKeyDown(object? sender, KeyEventArgs e)
	{
		// Shift+Enter is not handled, so it still types a newline.
		if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
		e.Handled = true;
		// Null composer text becomes an empty string before CanSend is checked.
		_vm.Input = Composer.Text ?? "";
		if (_vm.CanSend) _vm.SendCommand.Execute(null);
	}
}
