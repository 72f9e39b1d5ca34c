/*
 * Replaces emoji graphemes in WPF text controls with colour PNGs bundled as application resources.
 * EmojiEditor gives a TextBox an adorner that rescans the text after each edit and paints over
 * each emoji's character cell with a background, an optional selection tint and the image.
 * EmojiText rebuilds a TextBlock's inlines from its attached Text, mixing plain runs with inline
 * images. Both rely on EmojiText's lookup from a grapheme to a hex code, which is checked against
 * two index files, and on shared static caches of decoded bitmaps and parsed strings.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rentaro.Wpf;

public static class EmojiEditor
{
    /// <summary>
    /// Setting this to true hooks Loaded and Unloaded, so the adornment is created and removed as
    /// the TextBox enters and leaves the visual tree.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(EmojiEditor),
            new PropertyMetadata(false, Changed));

    /// <summary>
    /// The brush that fills each emoji cell before the image is drawn, so it covers the text glyph
    /// underneath. The default is black.
    /// </summary>
    public static readonly DependencyProperty SurfaceProperty =
        DependencyProperty.RegisterAttached(
            "Surface",
            typeof(Brush),
            typeof(EmojiEditor),
            new PropertyMetadata(Brushes.Black));

    /// <summary>
    /// Holds the live adornment for each TextBox. While it is set, Attach does nothing and Detach
    /// knows what to remove.
    /// </summary>
    private static readonly DependencyProperty AdornmentProperty =
        DependencyProperty.RegisterAttached(
            "Adornment",
            typeof(ColorAdornment),
            typeof(EmojiEditor));

    public static void SetEnabled(DependencyObject target, bool value) =>
        target.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject target) =>
        (bool)target.GetValue(EnabledProperty);

    public static void SetSurface(DependencyObject target, Brush value) =>
        target.SetValue(SurfaceProperty, value);

    public static Brush GetSurface(DependencyObject target) =>
        (Brush)target.GetValue(SurfaceProperty);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        // Only TextBox targets react; on any other element the value is stored and ignored.
        if (target is not TextBox editor) return;
        if ((bool)args.NewValue)
        {
            editor.Loaded += Loaded;
            editor.Unloaded += Unloaded;
            // Loaded does not fire for a control that is already loaded, so attach at once.
            if (editor.IsLoaded) Attach(editor);
        }
        else
        {
            editor.Loaded -= Loaded;
            editor.Unloaded -= Unloaded;
            Detach(editor);
        }
    }

    private static void Loaded(object sender, RoutedEventArgs e) => Attach((TextBox)sender);
    private static void Unloaded(object sender, RoutedEventArgs e) => Detach((TextBox)sender);

    private static void Attach(TextBox editor)
    {
        // Loaded can fire again after re-parenting; this guard keeps it to one adornment per
        // editor.
        if (editor.GetValue(AdornmentProperty) is not null) return;
        var layer = AdornerLayer.GetAdornerLayer(editor);
        // Without an adorner layer above the editor nothing is drawn; a later Loaded retries.
        if (layer is null) return;
        var adornment = new ColorAdornment(editor, layer);
        editor.SetValue(AdornmentProperty, adornment);
        layer.Add(adornment);
    }

    private static void Detach(TextBox editor)
    {
        if (editor.GetValue(AdornmentProperty) is not ColorAdornment adornment) return;
        // Unhooks the editor's events and marks the adornment disposed before it leaves the layer,
        // so a queued redraw does nothing.
        adornment.Dispose();
        adornment.Layer.Remove(adornment);
        editor.ClearValue(AdornmentProperty);
    }

    /// <summary>
    /// Draws the emoji over the TextBox. Every text, selection, size, focus or scroll change
    /// schedules one redraw at Render priority.
    /// </summary>
    private sealed class ColorAdornment : Adorner, IDisposable
    {
        private readonly TextBox editor;
        private readonly ScrollChangedEventHandler scrolling;
        /// <summary>
        /// Each entry holds a UTF-16 start index and code-unit length. For "a😀" this is one entry,
        /// (1, 2, image).
        /// </summary>
        private List<(int Offset, int Length, BitmapSource Image)> emoji = [];
        /// <summary>
        /// True while a redraw is already queued, so bursts of events collapse into one
        /// InvalidateVisual.
        /// </summary>
        private bool queued;
        private bool disposed;

        public AdornerLayer Layer { get; }

        public ColorAdornment(TextBox editor, AdornerLayer layer) : base(editor)
        {
            this.editor = editor;
            Layer = layer;
            // Not hit-testable, so mouse input still reaches the TextBox underneath.
            IsHitTestVisible = false;
            Focusable = false;
            // Kept in a field so Dispose can remove the exact same delegate instance.
            scrolling = (_, _) => Refresh();
            editor.TextChanged += TextChanged;
            editor.SelectionChanged += SelectionChanged;
            editor.SizeChanged += EditorSizeChanged;
            editor.GotKeyboardFocus += FocusChanged;
            editor.LostKeyboardFocus += FocusChanged;
            // handledEventsToo means scrolling still triggers a redraw even when the ScrollChanged
            // event has already been marked handled.
            editor.AddHandler(
                ScrollViewer.ScrollChangedEvent,
                scrolling,
                handledEventsToo: true);
            Parse();
            Refresh();
        }

        private void Parse()
        {
            emoji.Clear();
            // The text-element enumerator keeps ZWJ sequences, flags and skin-tone modifiers
            // together as single graphemes.
            var elements = StringInfo.GetTextElementEnumerator(editor.Text);
            while (elements.MoveNext())
            {
                var grapheme = elements.GetTextElement();
                if (EmojiText.ImageFor(grapheme) is { } image)
                    emoji.Add((elements.ElementIndex, grapheme.Length, image));
            }
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            // The whole text is rescanned on every edit, so the cost grows with the length of the
            // text.
            Parse();
            Refresh();
        }

        private void SelectionChanged(object sender, RoutedEventArgs e) => Refresh();
        private void EditorSizeChanged(object sender, SizeChangedEventArgs e) => Refresh();
        private void FocusChanged(object sender, KeyboardFocusChangedEventArgs e) => Refresh();

        /// <summary>
        /// Typing raises TextChanged and SelectionChanged together; the queued flag turns both into
        /// a single InvalidateVisual.
        /// </summary>
        private void Refresh()
        {
            if (queued || disposed) return;
            queued = true;
            _ = Dispatcher.BeginInvoke(() =>
            {
                queued = false;
                // Dispose may run between queuing and execution, so the flag is checked again
                // here.
                if (!disposed) InvalidateVisual();
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        protected override void OnRender(DrawingContext drawing)
        {
            // Skips drawing when there is no emoji or the editor has not been laid out yet.
            if (emoji.Count is 0 ||
                editor.ActualWidth <= 0 ||
                editor.ActualHeight <= 0) return;
            // The clip keeps cells scrolled partly out of view from painting outside the editor.
            drawing.PushClip(new RectangleGeometry(new Rect(editor.RenderSize)));
            foreach (var item in emoji)
            {
                var start = editor.GetRectFromCharacterIndex(item.Offset);
                // This takes the trailing edge of the grapheme's last code unit. A surrogate pair
                // at offset 5 spans from the leading edge of 5 to the trailing edge of 6.
                var end = editor.GetRectFromCharacterIndex(
                    item.Offset + item.Length - 1,
                    trailingEdge: true);
                // Skips graphemes with no rectangle, and those whose start and end lie on
                // different lines because of wrapping.
                if (start.IsEmpty || end.IsEmpty ||
                    Math.Abs(start.Y - end.Y) > .5) continue;
                var width = end.X - start.X;
                if (width <= 1) continue;
                // The left edge moves 0.8 to the right and the width shrinks by the same amount,
                // so the right edge stays at end.X.
                var cell = new Rect(start.X + .8, start.Y, Math.Max(0, width - .8), start.Height);
                if (!cell.IntersectsWith(new Rect(editor.RenderSize))) continue;
                // The Surface fill hides the TextBox's own glyph, and with it the selection
                // highlight the TextBox drew.
                drawing.DrawRectangle(GetSurface(editor), null, cell);
                // The half-open ranges overlap. Selection 3..5 and an emoji at 4 with length 2
                // overlap, so the tint is drawn again over the fill.
                if (editor.SelectionLength > 0 &&
                    editor.SelectionStart < item.Offset + item.Length &&
                    editor.SelectionStart + editor.SelectionLength > item.Offset &&
                    (editor.IsSelectionActive || editor.IsInactiveSelectionHighlightEnabled))
                {
                    drawing.PushOpacity(editor.SelectionOpacity);
                    drawing.DrawRectangle(editor.SelectionBrush, null, cell);
                    drawing.Pop();
                }
                // The size is the smallest of width-1, height-1 and 1.4 times the font size. With
                // width 20, height 19 and font 14, min(19, 18, 19.6) gives 18.
                var size = Math.Min(
                    width - 1,
                    Math.Min(start.Height - 1, editor.FontSize * 1.4));
                // Centres the square image in the full span from start.X to end.X.
                drawing.DrawImage(item.Image, new Rect(
                    start.X + (width - size) / 2,
                    start.Y + (start.Height - size) / 2,
                    size,
                    size));
            }
            // Pops the clip pushed before the loop.
            drawing.Pop();
        }

        /// <summary>
        /// After this the flag turns any pending dispatcher callback into a no-op, and the editor
        /// no longer references the adornment through events.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            editor.TextChanged -= TextChanged;
            editor.SelectionChanged -= SelectionChanged;
            editor.SizeChanged -= EditorSizeChanged;
            editor.GotKeyboardFocus -= FocusChanged;
            editor.LostKeyboardFocus -= FocusChanged;
            editor.RemoveHandler(ScrollViewer.ScrollChangedEvent, scrolling);
            emoji.Clear();
        }
    }
}

/// <summary>
/// Turns a string into TextBlock inlines in which emoji graphemes become Image elements, and
/// provides the shared lookup and caches that EmojiEditor uses.
/// </summary>
public static class EmojiText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(EmojiText),
            new PropertyMetadata("", Changed));

    /// <summary>
    /// Changing Enlarge also rebuilds the inlines, because it affects the image size.
    /// </summary>
    public static readonly DependencyProperty EnlargeProperty =
        DependencyProperty.RegisterAttached(
            "Enlarge",
            typeof(bool),
            typeof(EmojiText),
            new PropertyMetadata(false, Changed));

    /// <summary>
    /// Both indexes load during type initialisation. A missing resource throws there, and the error
    /// surfaces as a TypeInitializationException on first use.
    /// </summary>
    private static readonly HashSet<string> available = LoadIndex("Emoji");
    private static readonly HashSet<string> fluent = LoadIndex("FluentEmoji");
    /// <summary>
    /// FIFO caches capped at 256 entries: order records insertion, and the oldest entry is evicted,
    /// not the least recently used.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> cache = [];
    private static readonly Queue<string> order = new();
    private static readonly Dictionary<string, (string Value, string? Code)[]> parsed = [];
    private static readonly Queue<string> parsedOrder = new();

    public static void SetText(DependencyObject target, string value) =>
        target.SetValue(TextProperty, value);

    public static string GetText(DependencyObject target) =>
        (string)target.GetValue(TextProperty);

    public static void SetEnlarge(DependencyObject target, bool value) =>
        target.SetValue(EnlargeProperty, value);

    public static bool GetEnlarge(DependencyObject target) =>
        (bool)target.GetValue(EnlargeProperty);

    /// <summary>
    /// Splits text into alternating plain runs and single emoji. "hi😀!" gives ("hi", null), ("😀",
    /// "1f600"), ("!", null) when 1f600 is indexed.
    /// </summary>
    private static (string Value, string? Code)[] Pieces(string text)
    {
        // A bounded cache avoids parsing the same text again on each refresh.
        if (parsed.TryGetValue(text, out var cached)) return cached;
        var result = new List<(string Value, string? Code)>();
        var elements = StringInfo.GetTextElementEnumerator(text);
        var plain = new StringBuilder();
        while (elements.MoveNext())
        {
            var grapheme = elements.GetTextElement();
            var code = Code(grapheme);
            if (code is null)
            {
                plain.Append(grapheme);
            }
            else
            {
                if (plain.Length > 0)
                {
                    result.Add((plain.ToString(), null));
                    plain.Clear();
                }
                result.Add((grapheme, code));
            }
        }
        if (plain.Length > 0) result.Add((plain.ToString(), null));
        var value = result.ToArray();
        // Only strings of at most 4000 characters that yield at most 128 pieces are cached, which
        // bounds memory. The TryGetValue check above keeps Add from seeing a duplicate key.
        if (text.Length <= 4000 && value.Length <= 128)
        {
            if (parsed.Count >= 256) parsed.Remove(parsedOrder.Dequeue());
            parsed.Add(text, value);
            parsedOrder.Enqueue(text);
        }
        return value;
    }

    /// <summary>
    /// One code per line. Trimming also strips a trailing \r, blank lines are dropped, and lookups
    /// use ordinal comparison.
    /// </summary>
    private static HashSet<string> LoadIndex(string folder)
    {
        using var stream = new StreamReader(
            System.Windows.Application.GetResourceStream(
                Resource(folder, "index.txt"))?.Stream
            ?? throw new InvalidDataException("Emoji index missing."));
        return stream.ReadToEnd().Split(
            '\n',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    }

    private static Uri Resource(string folder, string file)
    {
        var assembly = typeof(EmojiText).Assembly.GetName().Name;
        // A pack URI into this assembly's resources under Assets/<folder>.
        return new Uri($"pack://application:,,,/{assembly};component/Assets/{folder}/{file}");
    }

    /// <summary>
    /// Returns the grapheme's code points as lowercase hex joined by hyphens, for example U+2764
    /// U+FE0F becomes "2764-fe0f". The FluentEmoji set is tried before the Emoji set, first with
    /// U+FE0F kept and then without it, so either spelling matches.
    /// </summary>
    private static string? Code(string grapheme)
    {
        // Fast path: a single UTF-16 unit below U+2000 is plain text, except © and ®.
        if (grapheme.Length == 1 && grapheme[0] < 0x2000 && grapheme[0] is not ((char)0xA9 or (char)0xAE)) return null;
        // U+FE0E explicitly requests monochrome text presentation.
        if (grapheme.Contains('\uFE0E')) return null;
        var full = string.Join(
            "-",
            grapheme.EnumerateRunes().Select(
                r => r.Value.ToString("x", CultureInfo.InvariantCulture)));
        if (fluent.Contains(full)) return full;
        var withoutPresentation = full.Replace("-fe0f", "");
        if (fluent.Contains(withoutPresentation)) return withoutPresentation;
        if (available.Contains(full)) return full;
        return available.Contains(withoutPresentation) ? withoutPresentation : null;
    }

    /// <summary>
    /// Decodes at 48 pixels wide. OnLoad reads the resource fully at EndInit, and Freeze makes the
    /// bitmap immutable and shareable between threads.
    /// </summary>
    private static BitmapImage Bitmap(string code)
    {
        if (cache.TryGetValue(code, out var cached)) return cached;
        var image = new BitmapImage();
        image.BeginInit();
        // Chooses the folder with the same preference Code uses, so a code found in the
        // FluentEmoji set loads from there.
        image.UriSource = Resource(fluent.Contains(code) ? "FluentEmoji" : "Emoji", code + ".png");
        image.DecodePixelWidth = 48;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        if (cache.Count >= 256) cache.Remove(order.Dequeue());
        cache.Add(code, image);
        order.Enqueue(code);
        return image;
    }

    internal static BitmapSource? ImageFor(string grapheme) =>
        Code(grapheme) is { } code ? Bitmap(code) : null;

    // Returns the first emoji when the text holds only emoji and whitespace.
    internal static string? FirstOfEmojiOnly(string? text)
    {
        // Without any unit at or above U+2000, or © or ®, no emoji is possible. Surrogates are
        // above U+2000, so emoji outside the BMP always pass this check.
        if (string.IsNullOrEmpty(text) ||
            !text.Any(c => c >= 0x2000 ||
                c is (char)0xA9 or (char)0xAE)) return null;
        var pieces = Pieces(text);
        if (pieces.Any(piece => piece.Code is null && !string.IsNullOrWhiteSpace(piece.Value))) return null;
        // For " 👍 👍" this returns "👍". A whitespace-only string already fails the check above.
        return pieces.FirstOrDefault(piece => piece.Code is not null).Value;
    }

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not TextBlock block) return;
        // A null Text is treated as empty.
        var text = GetText(block) ?? "";
        block.Inlines.Clear();
        // The whole string stays the accessible name; inlines carry the
        // colour images.
        AutomationProperties.SetName(block, text);
        // Text with no possible emoji becomes a single Run without being parsed.
        if (!text.Any(c => c >= 0x2000 ||
            c is (char)0xA9 or (char)0xAE))
        {
            block.Inlines.Add(new Run(text));
            return;
        }
        var pieces = Pieces(text);
        var emojiCount = pieces.Count(p => p.Code is not null);
        // A short text of only emoji gets the large reaction size where
        // enlarging is enabled; other text keeps the regular emoji scale.
        var size = GetEnlarge(block) &&
            emojiCount is > 0 and <= 6 &&
            pieces.All(p => p.Code is not null || string.IsNullOrWhiteSpace(p.Value))
                ? 28
                : Math.Max(14, block.FontSize * 1.3);
        var run = new StringBuilder();
        // Adds the buffered plain text as one Run before each image and once at the end.
        void Flush()
        {
            if (run.Length <= 0) return;
            block.Inlines.Add(new Run(run.ToString()));
            run.Clear();
        }
        foreach (var piece in pieces)
        {
            if (piece.Code is null)
            {
                run.Append(piece.Value);
                continue;
            }
            Flush();
            // The tooltip shows the grapheme itself. The image also gets the grapheme as its
            // accessible name, matching the TextBlock's full-text name.
            var image = new Image
            {
                Source = Bitmap(piece.Code),
                Width = size,
                Height = size,
                Margin = new Thickness(1, 0, 1, 0),
                ToolTip = piece.Value
            };
            AutomationProperties.SetName(image, piece.Value);
            // Centre baseline alignment lines the image up with the middle of the surrounding
            // text.
            block.Inlines.Add(new InlineUIContainer(image)
            { BaselineAlignment = BaselineAlignment.Center });
        }
        Flush();
    }
}
