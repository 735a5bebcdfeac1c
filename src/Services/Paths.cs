/*
 * Central folder locations under the user's local application data: the app's own data folder, the
 * Roblox plugins folder and the Roblox versions folder where Studio installs live.
 */
namespace Lormenex.Services;

public static class Paths
{
    public static string AppDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lormenex", "Studio");
            // Runs on every read, so callers can write files there at once. CreateDirectory does
            // nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string RobloxPluginsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Roblox", "Plugins");

    /// <summary>Installations Studio : chacune contient son ReflectionMetadata.xml et ses assets.</summary>
    public static string RobloxVersionsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Roblox", "Versions");
}
