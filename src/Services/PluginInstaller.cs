using Avalonia.Platform;

namespace Lormenex.Services;

/// <summary>
/// Installe le plugin Studio dans le dossier des plugins Roblox, un clic.
/// Le plugin est livré en .rbxm.
/// </summary>
public static class PluginInstaller
{
    public const string FileName = "GaldeRa.rbxm";
    private const string OldFileName = "GaldeRa.plugin.lua";

    public static string TargetPath => Path.Combine(Paths.RobloxPluginsDir, FileName);

    public static bool IsInstalled => File.Exists(TargetPath);

    /// <summary>Copie (écrase) le plugin. Retourne le chemin installé.</summary>
    public static string Install()
    {
        Directory.CreateDirectory(Paths.RobloxPluginsDir);
        var old = Path.Combine(Paths.RobloxPluginsDir, OldFileName);
        if (File.Exists(old))
        {
            // l'ancien plugin .lua se chargerait en plus du .rbxm
            File.Delete(old);
        }
        // The avares URI uses the runtime assembly name, so the plugin must be embedded under
        // Assets with exactly this file name.
        using var stream = AssetLoader.Open(new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Assets/{FileName}"));
        // File.Create truncates an existing file, so reinstalling overwrites the previous copy.
        using var file = File.Create(TargetPath);
        stream.CopyTo(file);
        return TargetPath;
    }
}
