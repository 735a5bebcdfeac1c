// Stand-ins (not the real products): see CloudStub.cs and StudioStub.cs.
//   Stubs cloud <port> [token lifetime in seconds] [starting credits]
//   Stubs studio [place.json]
using Stubs;

if (args.Length >= 2 && args[0] == "cloud")
{
    var lifetime = TimeSpan.FromSeconds(args.Length > 2 ? int.Parse(args[2]) : 3600);
    var app = CloudStub.Build(int.Parse(args[1]), lifetime, args.Length > 3 ? int.Parse(args[3]) : 100);
    await app.RunAsync();
    return 0;
}
if (args.Length >= 1 && args[0] == "studio")
{
    using var cts = new CancellationTokenSource();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
    var place = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "place.json");
    await new StudioStub(File.ReadAllText(place)).RunAsync(cts.Token);
    return 0;
}
Console.Error.WriteLine("usage: Stubs cloud <port> [token lifetime s] [credits] | Stubs studio [place.json]");
return 2;
