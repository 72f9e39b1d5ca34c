namespace Rentaro.Wpf;

/// <summary>
/// Line icons on a 24-unit grid, drawn as strokes with round caps (a zero-length segment such as
/// "H6.01" shows as a dot). The names are the ones the windows ask for; an unknown name throws
/// KeyNotFoundException.
/// </summary>
internal static class LucideIcons
{
    private const string Circle = "M3 12 A9 9 0 1 1 21 12 A9 9 0 1 1 3 12 Z ";
    private const string Microphone = "M9 6 A3 3 0 0 1 15 6 V11 A3 3 0 0 1 9 11 Z M5 11 A7 7 0 0 0 19 11 M12 18 V21 M9 21 H15";
    private const string Headset = "M4 18 V12 A8 8 0 0 1 20 12 V18 M4 14 H7 V20 H4 Z M17 14 H20 V20 H17 Z";
    private const string Slash = " M3 3 21 21";

    private static readonly Dictionary<string, string> paths = new(StringComparer.Ordinal)
    {
        ["x"] = "M6 6 18 18 M18 6 6 18",
        ["check"] = "M5 12.5 10 17.5 19 7",
        ["check-check"] = "M2 12.5 6.5 17 15 8 M11 16.5 11.5 17 20 8",
        ["info"] = Circle + "M12 11 V17 M12 7.5 V7.51",
        ["clock"] = Circle + "M12 7 V12 L15.5 14",
        ["image"] = "M4 5 H20 V19 H4 Z M4 16 9 11 13 15 16 12 20 16 M14 9 A1.5 1.5 0 1 1 17 9 A1.5 1.5 0 1 1 14 9 Z",
        ["mic"] = Microphone,
        ["mic-off"] = Microphone + Slash,
        ["headphones"] = Headset,
        ["headphone-off"] = Headset + Slash,
        ["volume-x"] = "M4 9 H8 L13 5 V19 L8 15 H4 Z M16 9 22 15 M22 9 16 15",
        ["square"] = "M5 5 H19 V19 H5 Z",
        ["user"] = "M8 8 A4 4 0 1 1 16 8 A4 4 0 1 1 8 8 Z M4 21 A8 7 0 0 1 20 21",
        ["users"] = "M5 8 A3.5 3.5 0 1 1 12 8 A3.5 3.5 0 1 1 5 8 Z M2 20 A6.5 6 0 0 1 15 20 M15 4.5 A3.5 3.5 0 0 1 15 11.5 M18 14 A6 6 0 0 1 22 20",
        ["settings"] = "M9 12 A3 3 0 1 1 15 12 A3 3 0 1 1 9 12 Z M12 2 V5 M12 19 V22 M2 12 H5 M19 12 H22 M5 5 7 7 M17 17 19 19 M5 19 7 17 M17 7 19 5",
        ["log-in"] = "M15 4 H19 V20 H15 M10 8 14 12 10 16 M14 12 H4",
        ["log-out"] = "M9 4 H5 V20 H9 M14 8 18 12 14 16 M18 12 H9",
        ["hash"] = "M9 3 7 21 M17 3 15 21 M4 9 H20 M4 15 H20",
        ["message-square-text"] = "M4 4 H20 V16 H9 L4 20 Z M8 8 H16 M8 12 H13",
        ["bookmark"] = "M6 3 H18 V21 L12 16 L6 21 Z",
        ["keyboard"] = "M2 6 H22 V18 H2 Z M6 10 H6.01 M10 10 H10.01 M14 10 H14.01 M18 10 H18.01 M7 14 H17",
        ["search"] = "M4 11 A7 7 0 1 1 18 11 A7 7 0 1 1 4 11 Z M16 16 21 21",
    };

    private static readonly Dictionary<string, Geometry> geometries = [];

    internal static string Data(string name) => paths[name];

    /// <summary>
    /// Parsed once and frozen, so the same geometry can be drawn from any thread.
    /// </summary>
    internal static Geometry Get(string name)
    {
        lock (geometries)
        {
            if (geometries.TryGetValue(name, out var cached)) return cached;
            var geometry = Geometry.Parse(Data(name));
            geometry.Freeze();
            return geometries[name] = geometry;
        }
    }
}
