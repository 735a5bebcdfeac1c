/*
 * Builds 16-pixel class icons from a local Studio install. The constructor takes the newest
 * versions folder that holds RobloxStudioBeta.exe, loads the icon sheet and maps each class name
 * to its ExplorerImageIndex from the reflection metadata XML. For cuts the matching cell from the
 * sheet and caches it by index. It returns one shared gray rounded square when there is no sheet,
 * no index for the class, or the cell lies beyond the sheet's width.
 */
using System.Xml.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Lormenex.Services;

/// <summary>
/// Les icônes de classes de l'explorateur Studio : la planche ClassImages.PNG (cases de 16 px)
/// et la table ReflectionMetadataClasses (ExplorerImageIndex) sont lues
/// dans l'installation Studio — les icônes officielles, sans en redistribuer. Absentes :
/// repli sur un petit carré arrondi, l'app ne dépend pas de Studio installé.
/// </summary>
public sealed class ClassIcons
{
    /// <summary>
    /// Cells sit left to right in a single row, so index n starts at x = n * 16.
    /// </summary>
    private const int Cell = 16;
    private readonly Dictionary<string, int> _index;
    /// <summary>
    /// Keyed by image index rather than class name, so classes sharing an index share one bitmap.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _cache = [];
    private Bitmap? _sheet;
    private Bitmap? _fallback;

    public bool Available => _sheet != null;

    public ClassIcons()
    {
        _index = new Dictionary<string, int>(StringComparer.Ordinal);
        try
        {
            var dir = FindStudioDir();
            if (dir == null) return;
            var png = Path.Combine(dir, "content", "textures", "ClassImages.PNG");
            var metadata = Path.Combine(dir, "ReflectionMetadata.xml");
            if (!File.Exists(png) || !File.Exists(metadata)) return;

            _sheet = new Bitmap(png);
            // Later entries with the same Name overwrite earlier ones in the index.
            foreach (var item in XDocument.Load(metadata).Descendants("Item")
                .Where(i => (string?)i.Attribute("class") == "ReflectionMetadataClass"))
            {
                var props = item.Element("Properties");
                var name = props?.Elements("string").FirstOrDefault(e => (string?)e.Attribute("name") == "Name")?.Value;
                var idx = props?.Elements("string").FirstOrDefault(e => (string?)e.Attribute("name") == "ExplorerImageIndex")?.Value;
                // Entries without a Name or with a non-numeric index are skipped, so those classes
                // get the fallback icon.
                if (name != null && int.TryParse(idx, out var n))
                {
                    _index[name] = n;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or System.Xml.XmlException or UnauthorizedAccessException or ArgumentException)
        {
            // With the sheet cleared, For never consults the partly filled index, and Available
            // reports false.
            _sheet = null;
        }
    }

    private static string? FindStudioDir()
    {
        var versions = Paths.RobloxVersionsDir;
        if (!Directory.Exists(versions)) return null;
        // Chooses by folder last-write time, not by the version text in the folder name.
        return new DirectoryInfo(versions).GetDirectories("version-*")
            .Where(d => File.Exists(Path.Combine(d.FullName, "RobloxStudioBeta.exe")))
            .OrderByDescending(d => d.LastWriteTimeUtc)
            .Select(d => d.FullName)
            .FirstOrDefault();
    }

    /// <summary>Icône de 16 px découpée dans la planche.</summary>
    public Bitmap For(string className)
    {
        if (_sheet == null || !_index.TryGetValue(className, out var idx)) return Fallback();
        if (_cache.TryGetValue(idx, out var hit)) return hit;

        var x = idx * Cell;
        // For example, index 40 gives x = 640, so the sheet must be at least 656 px wide;
        // otherwise the fallback is used.
        if (x + Cell > _sheet.PixelSize.Width) return Fallback();

        var target = new RenderTargetBitmap(new PixelSize(Cell, Cell));
        using (var ctx = target.CreateDrawingContext())
        {
            ctx.DrawImage(_sheet, new Rect(x, 0, Cell, Cell), new Rect(0, 0, Cell, Cell));
        }
        _cache[idx] = target;
        return target;
    }

    private Bitmap Fallback()
    {
        // Drawn once on first need and reused for every later miss.
        if (_fallback != null) return _fallback;
        var target = new RenderTargetBitmap(new PixelSize(Cell, Cell));
        using (var ctx = target.CreateDrawingContext())
        {
            ctx.DrawRectangle(null, new Pen(Brushes.Gray, 1.4), new Rect(2.5, 2.5, 11, 11), 2, 2);
        }

        _fallback = target;
        return target;
    }
}
