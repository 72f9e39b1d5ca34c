using System.Globalization;
using System.Windows.Shapes;
using Rentaro.LiveKit;

namespace Rentaro.Wpf;

/// <summary>
/// The call's network details under the quality button: the quality label, the round trip of the
/// last minute as a line, the latest readings, and the consent to share them. The window places
/// it, so it only lays out its content and reports close and consent changes.
/// </summary>
public sealed class NetworkPanel : UserControl
{
    private const double PlotHeight = 56;
    private readonly TextBlock label = ProfileVisuals.Text("", RentaroDesign.Number("Font.Body"), "Text.Primary");
    private readonly TextBlock empty = ProfileVisuals.Text(T("Данные появятся через несколько секунд.", "Дані з’являться за кілька секунд.", "Readings appear in a few seconds."), 12, "Text.Muted");
    private readonly Canvas plot = new() { Height = PlotHeight, Margin = new Thickness(0, 8, 0, 4), ClipToBounds = true };
    private readonly Polyline line = new() { StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
    private readonly Grid readings = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox share = new() { Margin = new Thickness(0, 10, 0, 0), Content = T("Делиться анонимной статистикой связи", "Ділитися анонімною статистикою зв’язку", "Share anonymous connection statistics") };
    private bool presenting;

    public event Action? CloseRequested;
    public event Action<bool>? SharingChanged;

    /// <summary>The outer border; its padding and 1-pixel edge surround PanelBody.</summary>
    public Border Frame { get; }
    public FrameworkElement PanelBody { get; }

    public NetworkPanel()
    {
        Focusable = true;
        var body = new StackPanel();
        var header = new DockPanel();
        var close = new Button { Content = ProfileVisuals.Icon("x", 14), Width = 28, Height = 28, Padding = new Thickness(6), ToolTip = T("Закрыть", "Закрити", "Close"), Style = RentaroDesign.Style("Rentaro.Icon") };
        AutomationProperties.SetName(close, T("Закрыть", "Закрити", "Close"));
        close.Click += (_, _) => CloseRequested?.Invoke();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var title = ProfileVisuals.Text(T("Качество связи", "Якість зв’язку", "Connection quality"), RentaroDesign.Number("Font.Meta"), "Text.Secondary");
        title.FontWeight = FontWeights.SemiBold;
        header.Children.Add(title);
        body.Children.Add(header);
        label.FontWeight = FontWeights.SemiBold;
        body.Children.Add(label);
        line.SetResourceReference(Shape.StrokeProperty, "Accent.Primary");
        plot.Children.Add(line);
        body.Children.Add(plot);
        body.Children.Add(empty);
        readings.ColumnDefinitions.Add(new ColumnDefinition());
        readings.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(readings);
        share.Click += (_, _) => { if (!presenting) SharingChanged?.Invoke(share.IsChecked == true); };
        body.Children.Add(share);
        body.Children.Add(ProfileVisuals.Text(T("Передаются только задержка, джиттер и потери пакетов.", "Передаються лише затримка, джитер і втрати пакетів.", "Only delay, jitter and packet loss are sent."), 11, "Text.Muted"));
        PanelBody = body;
        Frame = (Border)ProfileVisuals.Panel(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 14);
        Frame.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.35 };
        Content = Frame;
        AutomationProperties.SetName(this, T("Качество связи", "Якість зв’язку", "Connection quality"));
    }

    private static string T(string ru, string uk, string en) => OrganisationText.T(ru, uk, en);

    /// <summary>Drops the line when the room for the panel is short, so the readings stay in view.</summary>
    public void FitAvailableHeight(double available) => plot.Visibility = available < 300 ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Shows the label in the colour of its key, the round trips of the samples of the last 60 s
    /// from left (oldest) to right (now), and the newest sample's readings; a missing reading shows
    /// as a dash.
    /// </summary>
    public void Present(IReadOnlyList<VoiceNetworkSample> samples, long now, string label, string colorKey, bool sharing)
    {
        this.label.Text = label;
        this.label.SetResourceReference(TextBlock.ForegroundProperty, colorKey);
        var width = plot.ActualWidth > 0 ? plot.ActualWidth : Width - 30;
        var points = samples.Where(s => s.Rtt is not null && now - s.Tick <= 60000).ToArray();
        // The scale is at least 100 ms, so a calm line stays low instead of filling the plot.
        var top = Math.Max(100, points.Select(s => s.Rtt!.Value).DefaultIfEmpty().Max());
        line.Points = new PointCollection(points.Select(s => new Point(width - (now - s.Tick) / 60000.0 * width, PlotHeight - s.Rtt!.Value / top * (PlotHeight - 4) - 2)));
        empty.Visibility = samples.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var last = samples.Count == 0 ? null : samples[^1];
        readings.Children.Clear();
        readings.RowDefinitions.Clear();
        Row(T("Задержка", "Затримка", "Round trip"), last?.Rtt, T("мс", "мс", "ms"));
        Row(T("Джиттер", "Джитер", "Jitter"), last?.Jitter, T("мс", "мс", "ms"));
        Row(T("Потери при приёме", "Втрати під час прийому", "Receive loss"), last?.ReceiveLoss, "%");
        Row(T("Потери при отправке", "Втрати під час надсилання", "Send loss"), last?.SendLoss, "%");
        presenting = true;
        share.IsChecked = sharing;
        presenting = false;

        void Row(string name, double? value, string unit)
        {
            readings.RowDefinitions.Add(new RowDefinition());
            var caption = ProfileVisuals.Text(name, 12, "Text.Secondary");
            var reading = ProfileVisuals.Text(value is { } v ? v.ToString("0.#", CultureInfo.CurrentCulture) + " " + unit : "—", 12, "Text.Primary");
            Grid.SetRow(caption, readings.RowDefinitions.Count - 1);
            Grid.SetRow(reading, readings.RowDefinitions.Count - 1);
            Grid.SetColumn(reading, 1);
            readings.Children.Add(caption);
            readings.Children.Add(reading);
        }
    }
}
