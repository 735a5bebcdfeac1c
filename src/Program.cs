using Avalonia;

namespace Lormenex;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Banc d'essai headless : GaldeRa --agent-test <fichier prompt> <fichier sortie>
        if (args.Length == 3 && args[0] == "--agent-test")
            return AgentTest.RunAsync(args[1], args[2]).GetAwaiter().GetResult();

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
