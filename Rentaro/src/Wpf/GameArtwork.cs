/*
 * Resolves game artwork by id for WPF. Icons prefer images supplied through SetRemote; otherwise a
 * PNG is loaded from the assembly's Assets/Games resources and cached. Icon wraps the result in a
 * rounded square and shows a themed placeholder glyph when nothing resolves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rentaro.Wpf;

public static class GameArtwork
{
    private static readonly Dictionary<string, ImageSource> Cache = new();
    private static Dictionary<string, ImageSource>? remote;

    public static void SetRemote(Dictionary<string, ImageSource> images) { remote = images; }

    public static ImageSource? Source(string? id, bool cover = false)
    {
        // Only 1 to 64 lowercase letters, digits or hyphens pass, so the id cannot add separators
        // or other characters to the resource URI.
        if (id is null || !Regex.IsMatch(id, "\\A[a-z0-9-]{1,64}\\z")) return null;
        if (!cover && remote?.GetValueOrDefault(id) is { } image) return image;
        string key = id + (cover ? "-cover" : "");
        if (Cache.TryGetValue(key, out ImageSource? cached)) return cached;
        try
        {
            string file = key + ".png";
            BitmapImage result = new();
            result.BeginInit();
            result.UriSource = new Uri("pack://application:,,,/" + typeof(GameArtwork).Assembly.GetName().Name + ";component/Assets/Games/" + file);
            // Icons decode at 96 pixels wide and covers at 320, and the -cover suffix keeps the
            // two in separate cache entries.
            result.DecodePixelWidth = cover ? 320 : 96;
            result.CacheOption = BitmapCacheOption.OnLoad; result.EndInit(); result.Freeze();
            // Reaching 128 entries empties the whole cache instead of evicting single items.
            if (Cache.Count >= 128) Cache.Clear();
            Cache[key] = result;
            return result;
        }
        catch (IOException) { return null; }
    }

    public static Border Icon(string id, double size = 32)
    {
        Border result = new() { Width = size, Height = size, CornerRadius = new CornerRadius(7), ClipToBounds = true };
        ImageSource? image = Source(id);
        if (image is not null) result.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        else { result.SetResourceReference(Border.BackgroundProperty, "Accent.Selected"); result.Child = new TextBlock { Text = "◇", FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; }
        return result;
    }
}
