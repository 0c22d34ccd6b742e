using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Normemex.App;

/// <summary>
/// A quick look at one entry, drawn from the catalog, so it works with the drive unplugged. The
/// arrows step through the list it was opened on, Enter opens the file, Space or Esc closes.
/// </summary>
public sealed class PreviewWindow : Window
{
    readonly AppModel _m;
    readonly IReadOnlyList<EntryItem> _items;
    int _index;
    readonly Image _image = new() { Stretch = Stretch.Uniform };
    readonly TextBlock _glyph = new() { FontSize = 96, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _name = Ux.Heading("");
    readonly TextBlock _line = Ux.Text("", "Sub", 13, true);

    /// <summary>The index now shown, so the caller's list can keep its selection in step.</summary>
    public event Action<int>? Moved;

    public PreviewWindow(AppModel m, IReadOnlyList<EntryItem> items, int index)
    {
        _m = m;
        _items = items;
        _index = index;
        Ux.Dress(this, "Preview · Normemex", 900, 680);

        var page = new DockPanel { Margin = new Thickness(20) };
        var foot = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foot.Children.Add(_name);
        foot.Children.Add(_line);
        DockPanel.SetDock(foot, Dock.Bottom);
        page.Children.Add(foot);
        var stage = new Grid();
        stage.Children.Add(_glyph);
        stage.Children.Add(_image);
        var tile = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = stage };
        tile.SetResourceReference(Border.BackgroundProperty, "TileBg");
        page.Children.Add(tile);
        Content = page;

        PreviewKeyDown += OnKey;
        ShowItem();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left or Key.Up: Step(-1); break;
            case Key.Right or Key.Down: Step(1); break;
            case Key.Enter: Close(); _m.Open(_items[_index]); break;
            case Key.Space or Key.Escape: Close(); break;
            default: return;
        }
        e.Handled = true;
    }

    void Step(int by)
    {
        // The ends stay put rather than wrapping round.
        int to = _index + by;
        if (to < 0 || to >= _items.Count) return;
        _index = to;
        ShowItem();
        Moved?.Invoke(to);
    }

    void ShowItem()
    {
        var item = _items[_index];
        _image.Source = new ThumbConverter().Convert(item.Thumb, typeof(ImageSource), "1024", CultureInfo.InvariantCulture) as ImageSource;
        _glyph.Text = _image.Source is null ? item.Glyph : "";
        _name.Text = item.Name;
        _line.Text = string.Join(" · ", new[] { item.Folder, item.Subtitle, item.MediaLine, item.PlugText }.Where(s => s.Length > 0));
    }
}
