/*
 * Builds, in code rather than markup, the card used as the item template for one asset request: a
 * fixed prompt, the request's bound Title, Detail and Reason texts, and a row of Allow and Deny
 * buttons. The card's DataContext is the request item, and its State property decides, through the
 * Pending, Allowed and Denied converters of StatusConverter, whether the button row or a
 * "Autorisé" or "Refusé" label shows. Button commands come from the hosting Window's DataContext,
 * with the item itself sent as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System.Runtime.Versioning;

namespace Lormenex
{
    public sealed partial class MainWindow : Window
    {
        // Card shown for each pending asset request.
        private static Control BuildAssetRequestItem()
        {
            var panel = new StackPanel { Spacing = 7 };

            panel.Children.Add(new TextBlock
            {
                Text = "Autoriser l'ajout de cet asset ?",
                FontWeight = FontWeight.SemiBold
            });

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(title);

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            // Foreground follows the "Muted" resource through an observable rather than being set
            // once, so it picks up the resource when the card joins the tree or the resource
            // changes.
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("Muted"));
            detail.FontSize = 12;
            detail.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(detail);

            var reason = new TextBlock();
            reason.Bind(TextBlock.TextProperty, new Binding("Reason"));
            reason.Bind(TextBlock.ForegroundProperty, reason.GetResourceObservable("Muted"));
            reason.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(reason);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The row as a whole is shown or hidden from State, so both buttons appear and
            // disappear together.
            actions.Bind(Visual.IsVisibleProperty, new Binding("State") { Converter = StatusConverter.Pending });

            var allow = new Button();
            allow.Classes.Add("primary");
            allow.Padding = new Thickness(16, 6);
            allow.Content = "Autoriser";
            // The command is looked up on the nearest ancestor Window's DataContext, because the
            // card's own DataContext is the request item.
            allow.Bind(Button.CommandProperty, new Binding("DataContext.AllowCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
            // An empty Binding passes the current DataContext, the request item, so the handler
            // knows which request was answered.
            allow.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(allow);

            var deny = new Button();
            deny.Classes.Add("outline");
            deny.Padding = new Thickness(16, 6);
            deny.Content = "Refuser";
            deny.Bind(Button.CommandProperty, new Binding("DataContext.DenyCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
            deny.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(deny);

            panel.Children.Add(actions);

            var allowed = new TextBlock
            {
                Text = "Autorisé",
                FontWeight = FontWeight.Medium
            };
            allowed.Bind(Visual.IsVisibleProperty, new Binding("State") { Converter = StatusConverter.Allowed });
            panel.Children.Add(allowed);

            var denied = new TextBlock { Text = "Refusé" };
            denied.Bind(TextBlock.ForegroundProperty, denied.GetResourceObservable("Muted"));
            // The Denied converter decides this label's visibility from the same State value that
            // drives the button row and the allowed label.
            denied.Bind(Visual.IsVisibleProperty, new Binding("State") { Converter = StatusConverter.Denied });
            panel.Children.Add(denied);

            // 0xFF3A3A3A is ARGB: fully opaque, with red, green and blue all 0x3A, a dark gray
            // that stays fixed and does not follow a theme resource.
            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFF3A3A3Au),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10),
                Child = panel
            };
        }
    }
}
