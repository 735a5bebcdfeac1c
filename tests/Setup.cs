using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Lormenex.Services;
using Stubs;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Lormenex.Tests.Setup))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lormenex.Tests;

/// <summary>
/// One cloud stand-in for the whole run (ApiClient reads LORMENEX_API_URL once), with access tokens
/// that expire after 2 s so that the refresh path runs; every test gets its own LocalApplicationData.
/// </summary>
public static class Setup
{
    public static readonly HttpClient Http = new();

    [ModuleInitializer]
    internal static void Init()
    {
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var free = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        // Module initializers run before any test code, so the URL is set before the first
        // ApiClient exists.
        Environment.SetEnvironmentVariable("LORMENEX_API_URL", "http://127.0.0.1:" + free);
        CloudStub.Build(free, TimeSpan.FromSeconds(2), 1000).StartAsync().Wait();
        FreshDataDir();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static string FreshDataDir()
    {
        var dir = Directory.CreateTempSubdirectory("galdera").FullName;
        // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME. Changing this
        // process-wide variable is why tests run one at a time.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }

    /// <summary>Browser pairing as the user does it: the page opened in the "browser" approves the code.</summary>
    public static async Task<Session> PairAsync() =>
        (await new ApiClient(new AuthService()).SignInAsync(url => _ = Http.GetStringAsync(url), default))!;

    /// <summary>Studio with its plugin, connected to whichever bridge listens.</summary>
    public static (CancellationTokenSource Stop, Task Run) StartStudio()
    {
        var stop = new CancellationTokenSource();
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "place.json"));
        return (stop, Task.Run(() => new StudioStub(json).RunAsync(stop.Token)));
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // Polls every 50 ms, e.g. 300 tries for 15 s; the final assert fails the test on timeout.
        for (var i = 0; i < seconds * 20 && !condition(); i++) await Task.Delay(50);
        Xunit.Assert.True(condition());
    }
}
