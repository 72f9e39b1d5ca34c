/*
 * Builds the notification-area menu as a WinForms ContextMenuStrip whose items call the caller's
 * delegates, and whose text, icons and enabled state are refreshed from the view model each time
 * it opens. Icons are vector geometry drawn through WPF and rasterized to 16-pixel bitmaps, all
 * kept in one list so they are disposed together with the menu. Outside high-contrast mode, colors
 * come from the WPF application's resources through a custom renderer and color table. In high
 * contrast the default renderer and system colors stay in use. Color lookups need a running WPF
 * Application with those resources loaded.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrawingIcon = System.Drawing.Image;

namespace Rentaro.Wpf;

internal static class TrayMenu
{
    /// <summary>
    /// The presence and exit delegates are awaited inside async click handlers, while the other
    /// actions run synchronously from the click. The returned menu owns every rendered bitmap, so
    /// disposing it is what frees them.
    /// </summary>
    internal static ContextMenuStrip Create(
        MainViewModel vm,
        Action open,
        Action microphone,
        Action sound,
        Action settings,
        Func<string, int, Task> presence,
        Func<Task> exit,
        Func<bool> available)
    {
        var menu = new ContextMenuStrip { ShowImageMargin = true, ShowCheckMargin = false };
        var images = new List<DrawingIcon>();
        // High contrast is read once here, so switching it later does not restyle a menu that
        // already exists.
        var highContrast = SystemParameters.HighContrast;
        var foreground = highContrast ? System.Drawing.SystemColors.MenuText : Color("Text.Primary");
        if (!highContrast)
        {
            menu.BackColor = Color("Surface.Elevated");
            menu.ForeColor = foreground;
            menu.Renderer = new TrayRenderer();
        }
        // Item both creates an entry and appends it to menu.Items, so the order of these calls is
        // the order on screen.
        Item("Открыть Rentaro", "square", open);
        menu.Items.Add(new ToolStripSeparator());
        var mic = Item("Микрофон включён", "mic", microphone);
        mic.Name = "ToggleMicrophone";
        var audio = Item("Звук собеседников включён", "headphones", sound);
        // This entry only opens its submenu, hence the empty action.
        var status = Item("Статус", "user", () => { });
        if (!highContrast)
        {
            // The drop-down does not share the parent's colors or renderer, so it is given the
            // same values explicitly.
            status.DropDown.BackColor = menu.BackColor;
            status.DropDown.ForeColor = foreground;
            status.DropDown.Renderer = menu.Renderer;
        }
        // Each tuple is label, presence mode and hours. The three dnd entries differ only by hours
        // (1, 8 and 0), which presence receives unchanged.
        var modes = new[]
        {
            ("В сети", "online", 0),
            ("Нет на месте", "away", 0),
            ("Невидимый", "invisible", 0),
            ("Не беспокоить · 1 час", "dnd", 1),
            ("Не беспокоить · 8 часов", "dnd", 8),
            ("Не беспокоить · до отключения", "dnd", 0)
        };
        foreach (var option in modes)
        {
            var (label, mode, hours) = option;
            // The tuple in Tag is read back in the Opening handler to decide the check mark.
            var item = new ToolStripMenuItem(UiText.Translate(label)) { Tag = (mode, hours) };
            item.Click += async (_, _) => await presence(mode, hours);
            status.DropDownItems.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        var preferences = Item("Настройки", "settings", settings);
        menu.Items.Add(new ToolStripSeparator());
        Item("Выйти из Rentaro", "log-out", async () => await exit());
        // The muted variants are rendered once here and tracked for disposal. The original images
        // are kept in micOn and soundOn so the handler can swap back to them.
        var micOff = Icon("mic-off", foreground); images.Add(micOff);
        var soundOff = Icon("headphone-off", foreground); images.Add(soundOff);
        var micOn = mic.Image; var soundOn = audio.Image;
        menu.Opening += (_, e) =>
        {
            // State is pulled just before the menu shows, so nothing has to push changes into it.
            // Open and Exit stay enabled regardless.
            var signed = vm.SignedIn && available();
            mic.Enabled = audio.Enabled = status.Enabled = preferences.Enabled = signed;
            mic.Text = UiText.Translate(vm.Muted ? "Микрофон выключен" : "Микрофон включён");
            audio.Text = UiText.Translate(vm.Deafened ? "Звук собеседников выключен" : "Звук собеседников включён");
            mic.Image = vm.Muted ? micOff : micOn;
            audio.Image = vm.Deafened ? soundOff : soundOn;
            status.Text = UiText.Translate("Статус") + ": " + vm.OwnPresence;
            foreach (ToolStripMenuItem child in status.DropDownItems)
            {
                // The cast must match the (string, int) tuple stored when the item was created.
                var value = ((string mode, int hours))child.Tag!;
                // All dnd entries share one mode, so a mode match cannot tell which duration is
                // active, and none of them is ever checked.
                child.Checked = value.mode == vm.PresenceMode && value.mode != "dnd";
            }
        };
        // This also frees the muted or unmuted bitmap that is not attached to an item at the
        // moment.
        menu.Disposed += (_, _) => { foreach (var image in images) image.Dispose(); };
        return menu;

        // Each icon is rendered in the menu's foreground color and recorded in images before the
        // item is added.
        ToolStripMenuItem Item(string label, string icon, Action action)
        {
            var image = Icon(icon, foreground);
            images.Add(image);
            var item = new ToolStripMenuItem(UiText.Translate(label), image, (_, _) => action());
            menu.Items.Add(item);
            return item;
        }
    }

    private sealed class TrayRenderer : ToolStripProfessionalRenderer
    {
        public TrayRenderer() : base(new TrayColors()) { }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // A disabled item's submenu arrow, such as Status while signed out, is drawn in the
            // muted color.
            e.ArrowColor = Color(e.Item?.Enabled == true ? "Text.Primary" : "Text.Muted");
            base.OnRenderArrow(e);
        }
    }

    /// <summary>
    /// Hover and pressed states use the same color, so a click shows no separate pressed shade. The
    /// image-margin gradients are flat in the surface color.
    /// </summary>
    private sealed class TrayColors : ProfessionalColorTable
    {
        public override System.Drawing.Color ToolStripDropDownBackground => Color("Surface.Elevated");
        public override System.Drawing.Color ImageMarginGradientBegin => Color("Surface.Elevated");
        public override System.Drawing.Color ImageMarginGradientMiddle => Color("Surface.Elevated");
        public override System.Drawing.Color ImageMarginGradientEnd => Color("Surface.Elevated");
        public override System.Drawing.Color MenuBorder => Color("Border.Subtle");
        public override System.Drawing.Color MenuItemBorder => Color("Surface.Hover");
        public override System.Drawing.Color MenuItemSelected => Color("Surface.Hover");
        public override System.Drawing.Color MenuItemSelectedGradientBegin => Color("Surface.Hover");
        public override System.Drawing.Color MenuItemSelectedGradientEnd => Color("Surface.Hover");
        public override System.Drawing.Color MenuItemPressedGradientBegin => Color("Surface.Hover");
        public override System.Drawing.Color MenuItemPressedGradientMiddle => Color("Surface.Hover");
        public override System.Drawing.Color MenuItemPressedGradientEnd => Color("Surface.Hover");
        public override System.Drawing.Color SeparatorDark => Color("Border.Subtle");
        public override System.Drawing.Color SeparatorLight => Color("Surface.Elevated");
        public override System.Drawing.Color CheckBackground => Color("Accent.Selected");
        public override System.Drawing.Color CheckSelectedBackground => Color("Accent.Selected");
    }

    /// <summary>
    /// A key such as "Text.Primary" resolves to the resource "Color.Text.Primary", which is
    /// converted channel by channel. FindResource throws when the key is absent.
    /// </summary>
    private static System.Drawing.Color Color(string key)
    {
        var color = (System.Windows.Media.Color)System.Windows.Application.Current.FindResource("Color." + key);
        return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// The icon geometry lies on a 24-unit grid, so it is scaled by 16/24 to fill the 16-pixel
    /// bitmap. The 1.8 stroke is scaled as well, which gives about 1.2 pixels.
    /// </summary>
    private static DrawingIcon Icon(string key, System.Drawing.Color color)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(16d / 24d, 16d / 24d));
            var pen = new System.Windows.Media.Pen(
                new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B)), 1.8)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            context.DrawGeometry(null, pen, LucideIcons.Get(key));
            context.Pop();
        }
        // At 96 DPI, one device-independent unit is one pixel.
        var bitmap = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // The PNG round trip carries the WPF pixels, with alpha, into a GDI+ image.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        stream.Position = 0;
        using var source = System.Drawing.Image.FromStream(stream);
        // A GDI+ image loaded from a stream needs that stream kept open, so the result is copied
        // into a standalone Bitmap before the stream and source are disposed.
        return new Bitmap(source);
    }
}
