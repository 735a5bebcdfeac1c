/*
 * Icons turns SVG path strings into Avalonia geometries by property name, and ByKey picks one from
 * a string key. IconConverter runs ByKey inside a binding, so a string property such as an
 * activity's icon key becomes a drawable shape. Each StatusConverter instance compares a bound
 * string with its fixed mode and returns a bool, except the "dot" instance, which turns a bool
 * into a brush. Both converters work one way only, and converting back throws.
 */
using System;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Lormenex;

/// <summary>Inline SVG icons as StreamGeometry.</summary>
public static class Icons
{
    /// <summary>
    /// Each property getter below calls P again, so every read parses the path afresh and returns a
    /// new Geometry rather than a cached one.
    /// </summary>
    private static Geometry P(string data) => StreamGeometry.Parse(data);

    public static Geometry Plus => P("M12 5v14M5 12h14");
    public static Geometry Chevron => P("M9 6l6 6-6 6");
    public static Geometry Send => P("M12 19V5m0 0l-6 6m6-6l6 6");
    public static Geometry Stop => P("M7 6h10v12H7z");
    public static Geometry Close => P("M6 6l12 12M18 6L6 18");
    public static Geometry Folder => P("M3.5 7.5A2.5 2.5 0 016 5h4l2 2h6a2.5 2.5 0 012.5 2.5v8A2.5 2.5 0 0118 20H6a2.5 2.5 0 01-2.5-2.5z");
    public static Geometry Sidebar => P("M4 5h16v14H4zM9 5v14");
    public static Geometry Chat => P("M5 6.5A2.5 2.5 0 017.5 4h9A2.5 2.5 0 0119 6.5v6A2.5 2.5 0 0116.5 15H10l-4.5 4V6.5z");
    public static Geometry File => P("M14 3H7.5A2.5 2.5 0 005 5.5v13A2.5 2.5 0 007.5 21h9a2.5 2.5 0 002.5-2.5V8z");
    public static Geometry FilePlus => P("M14 3H7.5A2.5 2.5 0 005 5.5v13A2.5 2.5 0 007.5 21h9a2.5 2.5 0 002.5-2.5V8zM12 12v6M9 15h6");
    public static Geometry Search => P("M10.5 18a7.5 7.5 0 110-15 7.5 7.5 0 010 15zm5.5 0l3.5 3.5");
    public static Geometry Pencil => P("M15.5 5.5l3 3L8 19H5v-3z");
    public static Geometry Terminal => P("M4.5 5.5h15a2 2 0 012 2v9a2 2 0 01-2 2h-15a2 2 0 01-2-2v-9a2 2 0 012-2zM7 9l3 3-3 3m5 0h5");
    public static Geometry Globe => P("M12 21a9 9 0 100-18 9 9 0 000 18zM3.5 9.5h17M3.5 14.5h17M12 3c2.5 2.8 3.9 6.2 3.9 9s-1.4 6.2-3.9 9c-2.5-2.8-3.9-6.2-3.9-9S9.5 5.8 12 3z");
    public static Geometry Phone => P("M9.5 3h5A1.5 1.5 0 0116 4.5v15a1.5 1.5 0 01-1.5 1.5h-5A1.5 1.5 0 018 19.5v-15A1.5 1.5 0 019.5 3zM11 18h2");
    public static Geometry Gamepad => P("M4.5 9.5a4 4 0 014-4h7a4 4 0 014 4v.5a5 5 0 01-5 5h-1a2 2 0 01-1.8-1.1L11 13l-.7-.1H10a4 4 0 01-5.5-3.4zM8 9.5h2M8 11.5V7.5 7.5M16 8.5h.01M17.5 10h.01");
    public static Geometry Spark => P("M12 4l1.8 6.7L20.5 12 13.8 13.3 12 20l-1.8-6.7L3.5 12l6.7-1.3z");
    public static Geometry Check => P("M5 12.5l4.5 4.5L19 7.5");
    public static Geometry Trash => P("M4.5 7h15M9.5 7V4.5h5V7M6.5 7l1 12h9l1-12");
    public static Geometry Logout => P("M9.5 21h-3A1.5 1.5 0 015 19.5v-15A1.5 1.5 0 016.5 3h3M14.5 6.5L19 12l-4.5 5.5M19 12H9");
    public static Geometry Tools => P("M13.5 4.5a4.5 4.5 0 00-5.6 5.6L3.5 15.5l5 5 5.4-4.4a4.5 4.5 0 008.6-2.86 4.3 4.3 0 00-.7-2.44L17 14.5l-3.5-3.5z");
    public static Geometry Image => P("M4.5 5.5h15a2 2 0 012 2v9a2 2 0 01-2 2h-15a2 2 0 01-2-2v-9a2 2 0 012-2zM8.5 12.5l2.5 2.5L14 11l4.5 4m-5.5-5.5h.01");
    public static Geometry External => P("M13.5 5H19v5.5M19 5l-8.5 8.5M12.5 6.5H6A1.5 1.5 0 004.5 8v10.5A1.5 1.5 0 006 20h10.5a1.5 1.5 0 001.5-1.5v-6.5");
    public static Geometry Shield => P("M12 3l7.5 2.8v6.1c0 4.4-3.1 8-7.5 9.1-4.4-1.1-7.5-4.7-7.5-9.1V5.8zM8.8 12l2.3 2.3L15.7 9.8");

    /// <summary>
    /// Matching is exact and case-sensitive, so "Globe", null or any unlisted key falls to the
    /// default and yields Spark. Plus, Send, Logout, Tools, Image and other shapes have no key and
    /// can only be reached through their properties.
    /// </summary>
    public static Geometry ByKey(string? key) => key switch
    {
        "globe" => Globe,
        "phone" => Phone,
        "gamepad" => Gamepad,
        "spark" => Spark,
        "file" => File,
        "file-plus" => FilePlus,
        "search" => Search,
        "pencil" => Pencil,
        "terminal" => Terminal,
        "check" => Check,
        "trash" => Trash,
        "shield" => Shield,
        "folder" => Folder,
        _ => Spark,
    };
}

/// <summary>
/// Used from bindings; a value that is not a string becomes null through the cast and so also shows
/// Spark.
/// </summary>
public sealed class IconConverter : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so this one shared instance can serve every binding.
    /// </summary>
    public static readonly IconConverter Instance = new();
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        Icons.ByKey(value as string);
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Compares a status string with the converter's mode and returns whether they match.
/// In "dot" mode a bool is mapped to a white (true) or transparent brush.
/// </summary>
public sealed class StatusConverter : IValueConverter
{
    /// <summary>
    /// Set once at construction: either the exact string a bound value must equal, or "dot" to
    /// switch to bool-to-brush mode.
    /// </summary>
    private readonly string _mode;
    public StatusConverter(string mode) => _mode = mode;

    /// <summary>
    /// These presets match the "running"/"error" activity statuses and the
    /// "pending"/"allowed"/"denied" approval states.
    /// </summary>
    public static readonly StatusConverter Running = new("running");
    public static readonly StatusConverter Error = new("error");
    public static readonly StatusConverter DotFill = new("dot");
    public static readonly StatusConverter Pending = new("pending");
    public static readonly StatusConverter Allowed = new("allowed");
    public static readonly StatusConverter Denied = new("denied");

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only a boxed true gives White; false, null or any non-bool value gives Transparent.
        if (_mode == "dot")
            return value is bool b && b ? Brushes.White : Brushes.Transparent;
        // Uses ordinal string equality, so a null or non-string value returns false; for example,
        // the Running instance returns true only for "running", not for "Running".
        return (value as string) == _mode;
    }

    /// <summary>
    /// Any binding that writes back through this converter throws, so it suits one-way bindings
    /// only.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
