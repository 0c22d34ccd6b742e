using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Normemex.Core;

namespace Normemex.App;

/// <summary>The pieces every code-built window is made of, in the application's styles.</summary>
public static class Ux
{
    /// <summary>A style from App.xaml.</summary>
    public static Style S(string key) => (Style)Application.Current.FindResource(key);

    public static TextBlock Text(string text, string? style = null, double? size = null, bool wrap = false)
    {
        var block = new TextBlock { Text = text };
        if (style is not null) block.Style = S(style);
        if (size is { } s) block.FontSize = s;
        if (wrap) block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    public static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };

    /// <summary>A key the window answers to is shown after the label.</summary>
    public static Button Button(string label, Action onClick, bool primary = false, string? tip = null, string? accelerator = null)
    {
        var button = new Button
        {
            Content = accelerator is null ? label : $"{label}  ({accelerator})",
            Style = S(primary ? "Primary" : "Flat"),
            ToolTip = tip,
            Margin = new Thickness(0, 0, 8, 0),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Buttons side by side, wrapping when the window is narrow.</summary>
    public static WrapPanel Row(params UIElement[] items)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    /// <summary>Without a height the window grows to fit what it holds.</summary>
    public static void Dress(Window w, string title, double width, double? height = null)
    {
        w.Title = title;
        w.Width = width;
        if (height is { } h) w.Height = h;
        else w.SizeToContent = SizeToContent.Height;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.SourceInitialized += (_, _) => WindowsLook.Apply(w, Theme.IsDark);
    }

    /// <summary>What a window shows in place of a Pro feature, with the way to get it.</summary>
    public static FrameworkElement Upsell(string title, string text)
    {
        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Heading(title));
        var line = Text(text, "Sub", 13, true);
        line.Margin = new Thickness(0, 8, 0, 16);
        panel.Children.Add(line);
        var buy = Button("See Pro", () => AppModel.OpenUrl(AppModel.PricingUrl), primary: true);
        buy.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(buy);
        return panel;
    }

    /// <summary>"0:00.0", "1:19.5", or "1:02:03.4" past an hour.</summary>
    public static string Seconds(double seconds)
    {
        long tenths = (long)Math.Round(Math.Max(0, seconds) * 10);
        long minutes = tenths / 600, rest = tenths % 600;
        string tail = $"{rest / 10:00}.{rest % 10}";
        return minutes >= 60 ? $"{minutes / 60}:{minutes % 60:00}:{tail}" : $"{minutes}:{tail}";
    }

    /// <summary>"79.5", "1:04", "1:19.5" or "1:02:03"; null when it does not read as a time.</summary>
    public static double? ParseTime(string text)
    {
        double total = 0;
        foreach (var part in text.Trim().Split(':'))
        {
            if (!double.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n)) return null;
            total = total * 60 + n;
        }
        return total;
    }

    /// <summary>File Explorer with the file selected.</summary>
    public static void Reveal(string path) => DriveManager.OpenNow(path, reveal: true);
}
