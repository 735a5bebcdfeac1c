/*
 * Builds in code the Avalonia templates MainWindow uses for picker rows, open document tabs and
 * chat messages. Each data template matches any item and calls a Build method that creates fresh
 * controls bound by name to the item's Icon, Name, IsDirty or Text. Because the template
 * properties are expression-bodied, every read of one creates a new template instance. The
 * document tab reaches up to the window's data context for its close command and passes its own
 * item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Lormenex
{
    public sealed partial class MainWindow : Window
    {
        // Icon + name row for picker lists.
        private IDataTemplate IconNameTemplate =>
            new FuncDataTemplate(_ => true, (_, _) => BuildIconNameRow());

        // Horizontal strip holding the open document tabs.
        private ITemplate<Panel?> DocTabsPanel => new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            // Set at Template priority rather than as a local value, so a local value assigned to
            // the panel later still takes precedence.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        });

        // One open document tab: icon, name, unsaved dot and close button.
        private IDataTemplate DocTabTemplate =>
            new FuncDataTemplate(_ => true, (_, _) => BuildDocTab());

        // Vertical message list.
        private ITemplate<Panel?> MessagesPanel => new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 14d, BindingPriority.Template);
            panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            return panel;
        });

        // Right-aligned bubble for the user's messages.
        private IDataTemplate UserBubbleTemplate =>
            new FuncDataTemplate(_ => true, (_, _) => BuildUserBubble());

        // Assistant reply rendered as markdown.
        private IDataTemplate AssistantBubbleTemplate =>
            new FuncDataTemplate(_ => true, (_, _) => BuildAssistantBubble());

        /// <summary>
        /// Static because, unlike the tab and user bubble builders, it reads no window resources.
        /// </summary>
        private static Control BuildIconNameRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Margin = new Thickness(0, 1, 0, 1),
            };

            var icon = new Image { Width = 16, Height = 16 };
            icon.Bind(Image.SourceProperty, new Binding("Icon"));
            // Low-quality interpolation applies only to picker icons; tab icons keep the default
            // mode.
            RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.LowQuality);
            row.Children.Add(icon);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(name);

            return row;
        }

        private Control BuildDocTab()
        {
            var tab = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(14, 0, 6, 0),
            };

            var icon = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            icon.Bind(Image.SourceProperty, new Binding("Icon"));
            tab.Children.Add(icon);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            tab.Children.Add(name);

            // The brush is looked up once when the tab is built; if "Muted" is absent or not a
            // brush, the `as` cast leaves Foreground null.
            var dirty = new TextBlock
            {
                Text = "●",
                FontSize = 9,
                Foreground = this.FindResource("Muted") as IBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The dot is visible only while the bound item's IsDirty is true.
            dirty.Bind(Visual.IsVisibleProperty, new Binding("IsDirty"));
            tab.Children.Add(dirty);

            var close = new Button
            {
                Padding = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            close.Classes.Add("flat");
            // The tab's data context is the document item, so the command is resolved on the
            // enclosing Window's DataContext through an ancestor lookup.
            close.Bind(Button.CommandProperty, new Binding("DataContext.CloseDocCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            });
            // An empty binding yields the tab's own data context, so the command receives the
            // document item that should close.
            close.Bind(Button.CommandParameterProperty, new Binding());

            // Two crossing line segments draw an X; the "i" class lets a style target this glyph.
            var glyph = new Avalonia.Controls.Shapes.Path
            {
                Width = 10,
                Height = 10,
                Data = Geometry.Parse("M18 6L6 18M6 6l12 12"),
            };
            glyph.Classes.Add("i");
            close.Content = glyph;
            tab.Children.Add(close);

            return tab;
        }

        private Control BuildUserBubble()
        {
            // Right alignment plus a 320 maximum width keeps user messages on the right, and
            // longer text wraps inside the bubble.
            var bubble = new Border
            {
                Background = this.FindResource("SurfaceHi") as IBrush,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 9, 12, 9),
                HorizontalAlignment = HorizontalAlignment.Right,
                MaxWidth = 320,
            };

            // SelectableTextBlock derives from TextBlock, which is why the TextBlock.TextProperty
            // binding applies and the text stays selectable.
            var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            bubble.Child = text;

            return bubble;
        }

        private static Control BuildAssistantBubble()
        {
            // No border or width cap is set here, so the reply takes the width the stretched
            // message panel gives it.
            var view = new MarkdownView();
            view.Bind(MarkdownView.TextProperty, new Binding("Text"));
            return view;
        }
    }
}
