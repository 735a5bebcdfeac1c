using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Headless.XUnit;
using AvaloniaEdit;
using Lormenex.Services;
using Lormenex.ViewModels;
using Xunit;

namespace Lormenex.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void Start_opens_the_window_with_Luau_highlighting_and_the_bridge_listening()
    {
        var window = new MainWindow();
        window.Show();
        try
        {
            Assert.Equal("Luau", window.FindControl<TextEditor>("Editor")!.SyntaxHighlighting?.Name);
            var vm = (MainViewModel)window.DataContext!;
            Assert.Equal("En attente du plugin Roblox Studio", vm.BridgeText);
            using var probe = new System.Net.Sockets.TcpClient();
            // Connect throws if nothing listens, so reaching this line shows the bridge is
            // listening on its first port.
            probe.Connect("127.0.0.1", Bridge.Ports[0]);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void Install_plugin_copies_the_rbxm_and_removes_the_old_lua_plugin()
    {
        var plugins = Path.Combine(Setup.FreshDataDir(), "Roblox", "Plugins");
        Directory.CreateDirectory(plugins);
        // An older plugin file, which installing must delete.
        File.WriteAllText(Path.Combine(plugins, "GaldeRa.plugin.lua"), "-- ancien");
        var vm = new MainViewModel();
        try
        {
            Assert.Equal("Plugin non installé", vm.PluginText);
            vm.InstallPluginCommand.Execute(null);
            Assert.True(File.Exists(Path.Combine(plugins, "GaldeRa.rbxm")));
            Assert.False(File.Exists(Path.Combine(plugins, "GaldeRa.plugin.lua")));
            Assert.Equal("Plugin installé : redémarre Roblox Studio", vm.PluginText);
        }
        finally { vm.Shutdown(); }
    }

    [AvaloniaFact]
    public void Markdown_reply_gives_a_heading_a_list_and_a_code_block()
    {
        var view = new MarkdownView { Text = "# Titre\n\n- **un**\n- `deux`\n\n```lua\nprint(1)\n```" };
        var blocks = ((StackPanel)view.Child!).Children;
        // The three blocks are the heading, the two-item list and the code block, with blank lines
        // separating them.
        Assert.Equal(3, blocks.Count);
        Assert.Equal("Titre", ((SelectableTextBlock)blocks[0]).Inlines!.Text);
        Assert.Equal(2, ((StackPanel)blocks[1]).Children.Count);
        Assert.Equal("print(1)", ((SelectableTextBlock)((Border)blocks[2]).Child!).Text);
    }

    [AvaloniaFact]
    public void Class_icons_are_cut_from_a_Studio_install_or_fall_back_to_the_square()
    {
        var version = Path.Combine(Setup.FreshDataDir(), "Roblox", "Versions", "version-x");
        var without = new ClassIcons();
        // With no Studio install, every class gets the same fallback icon instance.
        Assert.Same(without.For("Part"), without.For("Folder"));

        Directory.CreateDirectory(Path.Combine(version, "content", "textures"));
        // Only the file's presence matters; its content is empty.
        File.WriteAllText(Path.Combine(version, "RobloxStudioBeta.exe"), "");
        File.WriteAllText(Path.Combine(version, "ReflectionMetadata.xml"), "<roblox><Item class=\"ReflectionMetadataClass\"><Properties>"
            + "<string name=\"Name\">Part</string><string name=\"ExplorerImageIndex\">1</string></Properties></Item></roblox>");
        // A 32×16 sheet holds two 16-pixel icons side by side, and index 1 is the red right half.
        using (var sheet = new RenderTargetBitmap(new PixelSize(32, 16)))
        {
            using (var ctx = sheet.CreateDrawingContext())
                ctx.FillRectangle(Brushes.Red, new Rect(16, 0, 16, 16));
            sheet.Save(Path.Combine(version, "content", "textures", "ClassImages.PNG"));
        }
        var icons = new ClassIcons();
        Assert.True(icons.Available);
        // Repeated lookups return the cached instance.
        Assert.Same(icons.For("Part"), icons.For("Part"));
        // Folder has no entry in the metadata, so it falls back, unlike Part.
        Assert.NotSame(icons.For("Folder"), icons.For("Part"));
    }
}
