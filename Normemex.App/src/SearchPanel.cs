using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Normemex.Core;

namespace Normemex.App;

/// Instant search: a centered box with results streaming in beneath it as
/// you type. Enter opens the highlighted result, Shift+Space previews it and
/// Tab shows all results in the library; Esc clears the text first, then the panel.
public partial class SearchPanel : Window
{
    readonly AppModel _m;
    readonly System.Windows.Threading.DispatcherTimer _delay;
    int _gen;
    bool _previewOpen;

    public SearchPanel(AppModel model)
    {
        InitializeComponent();
        _m = model;

        // The callback stops the timer, so each pause in typing runs at most one search, and every
        // keystroke restarts the 140 ms wait.
        _delay = new(TimeSpan.FromMilliseconds(140), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => { _delay!.Stop(); Search(); }, Dispatcher);
        // This constructor starts the timer at once, so stop it to keep a search from running
        // before anything is typed.
        _delay.Stop();

        // Clicking elsewhere hides the panel, unless a preview is open.
        Deactivated += (_, _) => { if (!_previewOpen) Hide(); };
        // New thumbnails stream in while the panel is open - show them.
        model.ThumbsChanged += () =>
        {
            foreach (var e in List.Items.OfType<EntryItem>())
                e.RefreshThumb();
        };
    }

    public void ShowCentered()
    {
        // Center on the monitor the cursor is on (where "/" was pressed).
        var area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Control.MousePosition).WorkingArea;
        // Shown invisible so the window gets a measured size without flashing at its old position.
        Opacity = 0;
        Show(); // real size first so we can center
        // WorkingArea is in device pixels and Left/Top are in device-independent units. At 150%,
        // M11 is 1.5 and a 2880-pixel-wide area becomes 1920 units, so the 640-wide panel sits 640
        // units in.
        var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        Left = area.Left / dpi + (area.Width / dpi - ActualWidth) / 2;
        // The panel sits 18% down the screen: 194 units on a 1080-unit-high area.
        Top = area.Top / dpi + area.Height / dpi * 0.18;
        Opacity = 1;
        Activate();
        Box.Focus();
        Box.SelectAll();
    }

    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        Placeholder.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A pending search is dropped whenever the text changes, including when it becomes blank.
        _delay.Stop();
        if (Box.Text.Trim().Length == 0)
        {
            // A search still running for the old text is made stale, so it cannot fill the list.
            _gen++;
            List.ItemsSource = null;
            ResultsArea.Visibility = Visibility.Collapsed;
            return;
        }
        _delay.Start(); // small delay so each keystroke isn't a search
    }

    private void Search()
    {
        var q = Box.Text.Trim();
        if (q.Length == 0) return;
        // _gen only changes on the UI thread, so only the latest search can pass the check in the
        // continuation.
        var gen = ++_gen;
        var paths = _m.Catalog.Paths;
        // Search off the UI thread; a newer search makes this one stale.
        Task.Run(() => _m.NewSearcher(12).Search(q)).ContinueWith(t =>
        {
            if (gen != _gen) return; // stale
            if (t.IsFaulted) { Summary.Text = "Search couldn't run"; return; }
            var items = t.Result.Select(r => new EntryItem(r.File, r.Drive, r.Why, paths, r.SceneTime, r.MediaLine)).ToList();
            List.ItemsSource = items;
            // The first hit is preselected so Enter opens it without arrowing down.
            if (items.Count > 0) List.SelectedIndex = 0;
            // The 12 has to match the limit given to NewSearcher; reaching it means there may be
            // more results than shown.
            Summary.Text = items.Count == 0 ? $"No results for “{q}”"
                : items.Count >= 12 ? "Top 12 results"
                : Fmt.Count(items.Count, "result", "results");
            ResultsArea.Visibility = Visibility.Visible;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private EntryItem? Selected => List.SelectedItem as EntryItem;

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down when List.Items.Count > 0:
                // With no selection (-1), Down selects the first item, and Up does the same
                // through the Math.Max clamp.
                List.SelectedIndex = Math.Min(List.Items.Count - 1, List.SelectedIndex + 1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when List.Items.Count > 0:
                List.SelectedIndex = Math.Max(0, List.SelectedIndex - 1);
                List.ScrollIntoView(List.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                if (Selected is { } sel)
                {
                    // Only Ctrl alone reveals, since the modifiers must match exactly;
                    // Ctrl+Shift+Enter opens normally.
                    Open(sel, Keyboard.Modifiers == ModifierKeys.Control);
                    e.Handled = true;
                }
                break;
            // A plain Space falls through and types into the box.
            case Key.Space:
                if (Keyboard.Modifiers == ModifierKeys.Shift && Selected is not null)
                {
                    Preview();
                    e.Handled = true;
                }
                break;
            // Tab is always handled, so focus never tabs out of the box.
            case Key.Tab:
                AllResults();
                e.Handled = true;
                break;
            case Key.Escape:
                // Clearing raises TextChanged, which hides the results.
                if (Box.Text.Length > 0) Box.Clear();
                else Hide();
                e.Handled = true;
                break;
        }
    }

    private void List_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In the list, plain Space previews because nothing is typed there.
        if (e.Key == Key.Space && Selected is not null)
        {
            Preview();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Selected is { } sel)
        {
            Open(sel, Keyboard.Modifiers == ModifierKeys.Control);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // A second Escape (focus already in the results) closes the panel.
            Hide();
            e.Handled = true;
        }
    }

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected is { } item) Open(item, false);
    }

    /// Quick look at the selection, with all results as the playlist;
    /// stepping through them moves the selection here.
    private void Preview()
    {
        var items = List.Items.OfType<EntryItem>().ToList();
        if (items.Count == 0 || Selected is not { } current) return;
        // This is set before the preview shows: showing it deactivates this panel, and Deactivated
        // would otherwise hide it.
        _previewOpen = true;
        var preview = new PreviewWindow(_m, items, items.IndexOf(current)) { Topmost = true };
        // The indices from Moved line up with List because items was copied from it in the same
        // order.
        preview.Moved += i => List.SelectedIndex = i;
        preview.Closed += (_, _) =>
        {
            _previewOpen = false;
            Activate();
            Box.Focus();
        };
        preview.Show();
    }

    /// Hands the query to the library window, which shows every result.
    private void AllResults()
    {
        var text = Box.Text;
        Hide();
        _m.SearchText = text;
        App.Current.ShowLibrary();
    }

    /// A folder opens in the library unless it's being revealed; everything
    /// else goes through the model.
    private void Open(EntryItem item, bool reveal)
    {
        Hide();
        if (item.IsDir && !reveal)
            App.Current.ShowLibraryAt(item);
        else
            _m.Open(item, reveal);
    }
}
