/*
 * Code-behind for the main window: it turns buttons, flyout menus and keys into changes on an
 * AppModel, which also serves as the DataContext, and restyles buttons to match the model's state.
 * Model PropertyChanged events restyle the layout, kind-filter and file-layout buttons, and
 * Entries.CollectionChanged selects a file that is waiting to be shown. Each filter button builds
 * a fresh ContextMenu from the model's current values and writes the picked value back to a model
 * property. Open, preview and context-menu actions act on the selected item of whichever list they
 * came from. Closing hides the window to the tray instead of ending it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Normemex.App.Shell;
using Normemex.Core;
using Microsoft.Win32;

namespace Normemex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Camera and format filters open this page instead of their flyout when the model reports no
    /// Pro licence.
    /// </summary>
    const string PricingUrl = AppModel.PricingUrl;

    /// <summary>
    /// Handlers read and write state through the model rather than through controls, except the
    /// drive switches, which read their own IsChecked.
    /// </summary>
    readonly AppModel _m;

    public MainWindow(AppModel model)
    {
        InitializeComponent();
        _m = model;
        DataContext = model;
        // SourceInitialized is the first point where the window has a native handle, before it is
        // shown.
        SourceInitialized += (_, _) => WindowsLook.Apply(this, Theme.IsDark);
        // PropertyChanged reports only later changes, so the three button groups are styled once
        // here from the model's starting values.
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            UpdateLayoutButtons();
            UpdateFilterButtons();
            UpdateEntryLayoutButtons();
        };
        // A disk may have gone live or been reconciled while the app waited in the tray.
        Activated += (_, _) => model.RefreshSelectCount();
        model.PropertyChanged += Model_PropertyChanged;
        // Select a pending file only once it's actually in the list.
        model.Entries.CollectionChanged += (_, _) => SelectPendingEntry();
        // Ctrl+F and Esc are bound on the window, not the box.
        PreviewKeyDown += Window_PreviewKeyDown;
    }

    void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either name triggers the same restyle, because UpdateLayoutButtons reads ShowGrid.
        if (e.PropertyName is nameof(_m.ShowGrid) or nameof(_m.Layout)) UpdateLayoutButtons();
        if (e.PropertyName == nameof(_m.FilterKind)) UpdateFilterButtons();
        if (e.PropertyName == nameof(_m.DriveLayout)) UpdateEntryLayoutButtons();
    }

    /// <summary>Which kind button reads as chosen — same language as the list-grid switch.</summary>
    void UpdateFilterButtons()
    {
        var primary = (Style)FindResource("Primary");
        var flat = (Style)FindResource("Flat");
        // Each button's Tag holds its kind string, and only a button whose Tag equals FilterKind
        // gets Primary, so a FilterKind that matches no Tag leaves every button flat.
        foreach (var b in KindBar.Children.OfType<Button>())
            b.Style = (string?)b.Tag == _m.FilterKind ? primary : flat;
    }

    void UpdateEntryLayoutButtons()
    {
        var primary = (Style)FindResource("Primary");
        var flat = (Style)FindResource("Flat");
        // The two buttons always take opposite styles, so exactly one reads as chosen.
        EntryGridButton.Style = _m.ShowEntryGrid ? primary : flat;
        EntryListButton.Style = _m.ShowEntryGrid ? flat : primary;
    }

    // —— Filters ——
    void Kind_Click(object sender, RoutedEventArgs e)
    {
        // A button without a string Tag is ignored.
        if (sender is Button b && b.Tag is string k) _m.FilterKind = k;
    }

    void ClearFilters_Click(object sender, RoutedEventArgs e) => _m.ClearFilters();

    /// <summary>
    /// The 2 puts a separator before the third choice, so the first two choices form their own
    /// group; the date menu's 4 does the same before the fifth.
    /// </summary>
    void DriveFilter_Click(object sender, RoutedEventArgs e) =>
        ShowChoices(DriveFilterButton, _m.DriveChoices(), _m.FilterDrive, v => _m.FilterDrive = v, 2);

    void DateFilter_Click(object sender, RoutedEventArgs e) =>
        ShowChoices(DateFilterButton, AppModel.DateChoices(), _m.FilterDate, v => _m.FilterDate = v, 4);

    void CameraFilter_Click(object sender, RoutedEventArgs e)
    {
        if (!_m.IsPro) { AppModel.OpenUrl(PricingUrl); return; }
        // The empty value stands for any camera, and the pick maps it back to null; counts use N0,
        // so 1234 shows as 1,234.
        var choices = new[] { new Choice("Any camera", "") }
            .Concat(_m.Facets.Cameras.Select(c => new Choice($"{c.Name} ({c.Count:N0})", c.Name))).ToList();
        ShowChoices(CameraFilterButton, choices, _m.FilterCamera ?? "",
            v => _m.FilterCamera = v.Length == 0 ? null : v, 1);
    }

    void FormatFilter_Click(object sender, RoutedEventArgs e)
    {
        if (!_m.IsPro) { AppModel.OpenUrl(PricingUrl); return; }
        // This menu is built by hand rather than through ShowChoices because it sets three
        // independent filters.
        var menu = new ContextMenu { PlacementTarget = FormatFilterButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var any = new MenuItem { Header = "Any format" };
        // Any format clears all three filters together.
        any.Click += (_, _) => { _m.FilterResolution = null; _m.FilterRate = null; _m.FilterCodec = null; };
        menu.Items.Add(any);
        var f = _m.Facets;
        // Resolution and codec share theirs; rates pair the number with its "p".
        void Section(string title, System.Collections.Generic.IEnumerable<(string Text, bool Checked, Action Pick)> items)
        {
            // A facet list with no entries adds nothing, not even its separator or header.
            var all = items.ToList();
            if (all.Count == 0) return;
            menu.Items.Add(new Separator());
            // The disabled item works as a section label and cannot be clicked.
            menu.Items.Add(new MenuItem { Header = title, IsEnabled = false });
            foreach (var (text, checked_, pick) in all)
            {
                var it = new MenuItem { Header = text, IsChecked = checked_ };
                it.Click += (_, _) => pick();
                menu.Items.Add(it);
            }
        }
        // Clicking the entry that is already checked sets its filter back to null, and clicking
        // any other entry replaces it; the frame-rate and codec sections work the same way.
        Section("Resolution", f.Resolutions.Select(r => ($"{r.Name} ({r.Count:N0})", _m.FilterResolution == r.Name,
            (Action)(() => _m.FilterResolution = _m.FilterResolution == r.Name ? null : r.Name))));
        Section("Frame rate", f.Rates.Select(r => ($"{r.Fps}p ({r.Count:N0})", _m.FilterRate == r.Fps,
            (Action)(() => _m.FilterRate = _m.FilterRate == r.Fps ? null : r.Fps))));
        Section("Codec", f.Codecs.Select(c => ($"{c.Name} ({c.Count:N0})", _m.FilterCodec == c.Name,
            (Action)(() => _m.FilterCodec = _m.FilterCodec == c.Name ? null : c.Name))));
        menu.IsOpen = true;
    }

    void PersonFilter_Click(object sender, RoutedEventArgs e)
    {
        // Person ids travel as strings in the Choice values, and the pick parses them back; the
        // empty Anyone value fails to parse and gives null.
        var choices = new[] { new Choice("Anyone", "") }
            .Concat(_m.NamedPeople.Select(p => new Choice($"{p.Name} ({p.Files:N0})", p.Id.ToString()))).ToList();
        ShowChoices(PersonFilterButton, choices, _m.FilterPerson?.ToString() ?? "",
            v => _m.FilterPerson = long.TryParse(v, out var id) ? id : null, 1);
    }

    void People_Click(object sender, RoutedEventArgs e) => App.Current.ShowPeople();

    void PeopleSwitch_Click(object sender, RoutedEventArgs e)
    {
        // The click has already toggled the switch, and IsChecked == true treats an indeterminate
        // state as off; with no drive selected nothing is sent to the model.
        if (_m.SelectedDrive is { } d) _m.SetFaces(d, PeopleSwitch.IsChecked == true);
    }

    /// <summary>A small flyout beneath a filter button, the checked choice marked.</summary>
    static void ShowChoices(Button under, List<Choice> choices, string current, Action<string> pick, int separatorAfter)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = under,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        for (int i = 0; i < choices.Count; i++)
        {
            // The separator goes before the choice at index separatorAfter, so four choices with 1
            // give Any, separator, then the other three; an index at or past Count adds no
            // separator.
            if (i == separatorAfter) menu.Items.Add(new Separator());
            var c = choices[i];
            var item = new MenuItem
            {
                Header = c.Text,
                IsChecked = c.Value == current,
            };
            // c is declared inside the loop, so each item's lambda keeps its own choice's value.
            item.Click += (_, _) => pick(c.Value);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // —— File-list display, and whether OCR is captured per drive ——
    void EntryListLayout_Click(object sender, RoutedEventArgs e) => _m.DriveLayout = "list";
    /// <summary>
    /// Setting DriveLayout raises PropertyChanged, which restyles the entry layout buttons.
    /// </summary>
    void EntryGridLayout_Click(object sender, RoutedEventArgs e) => _m.DriveLayout = "grid";

    void Ocr_Click(object sender, RoutedEventArgs e)
    {
        // Like the people switch, the checkbox has already flipped by the time this runs.
        if (_m.SelectedDrive is { } d) _m.SetOcr(d, OcrSwitch.IsChecked == true);
    }

    void Tags_Click(object sender, RoutedEventArgs e)
    {
        if (_m.SelectedDrive is { } d) _m.SetTags(d, TagsSwitch.IsChecked == true);
    }

    void UpdateLayoutButtons()
    {
        var primary = (Style)FindResource("Primary");
        var flat = (Style)FindResource("Flat");
        // Same paired styling as the entry layout buttons, driven by ShowGrid.
        GridButton.Style = _m.ShowGrid ? primary : flat;
        ListButton.Style = _m.ShowGrid ? flat : primary;
    }

    /// <summary>Route a pending file once Entries holds it — a straight assignment
    /// right after _m.Entries.Add() would fire while the list still holds the old
    /// items, so the listbox's lookup would find nothing.</summary>
    void SelectPendingEntry()
    {
        var path = _m.SelectedEntryPath;
        if (path is null) return;
        // Matching is by exact path string, and the first match wins.
        var item = _m.Entries.FirstOrDefault(x => x.File.Path == path);
        if (item is null) return;
        // The pending path is cleared only once its item has been found, so every later
        // CollectionChanged tries again until the item arrives.
        _m.SelectedEntryPath = null;
        // Dispatcher: the list's scroll extent hasn't been layed out by the
        // time CollectionChanged returns.
        Dispatcher.BeginInvoke(() =>
        {
            // The visible entry list is chosen when the dispatched work runs, not when the
            // collection changed.
            var list = _m.ShowEntryGrid ? EntryGrid : EntryList;
            list.SelectedItem = item;
            list.ScrollIntoView(item);
            list.Focus();
        });
    }

    // Close = tray, not quit.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling keeps this window object alive so it can be shown again, and App is told it
        // went to the tray.
        e.Cancel = true;
        Hide();
        App.Current.WindowClosedToTray();
    }

    /// <summary>
    /// While searching, the result lists are used, chosen by ShowGrid; while browsing, the entry
    /// lists are used, chosen by ShowEntryGrid.
    /// </summary>
    ListBox ActiveList => _m.IsSearching ? (_m.ShowGrid ? ResultGrid : ResultList)
                        : _m.ShowEntryGrid ? EntryGrid : EntryList;

    /// <summary>Ctrl+F: focus search and select. Esc clears search again.</summary>
    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+F does not match.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }
        // Outside a search, Esc is left for other handlers.
        if (e.Key == Key.Escape && _m.IsSearching)
        {
            _m.SearchText = "";
            SearchBox.Focus();
            e.Handled = true;
        }
    }

    void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var list = ActiveList;
        // Down moves into the results; only when there are any.
        if (e.Key == Key.Down && list.Items.Count > 0)
        {
            // A list with no selection (-1) starts at the first item, and an existing selection is
            // kept.
            list.SelectedIndex = Math.Max(0, list.SelectedIndex);
            // Forcing layout lets the container be generated before focusing; ContainerFromIndex
            // can still return null for an item that has not been realized, hence the null check.
            list.UpdateLayout();
            (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        // Enter opens the top result while searching; while browsing there's
        // no "top" — it's a folder listing.
        else if (e.Key == Key.Enter && _m.IsSearching && _m.Results.Count > 0)
        {
            // Ctrl+Enter passes true for reveal.
            _m.Open(_m.Results[0], Keyboard.Modifiers == ModifierKeys.Control);
            e.Handled = true;
        }
    }

    void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        _m.SearchText = "";
        SearchBox.Focus();
    }

    void ListLayout_Click(object sender, RoutedEventArgs e) => _m.Layout = "list";
    void GridLayout_Click(object sender, RoutedEventArgs e) => _m.Layout = "grid";

    void Settings_Click(object sender, RoutedEventArgs e) => App.Current.ShowSettings("General");

    void Duplicates_Click(object sender, RoutedEventArgs e) => App.Current.ShowDuplicates();

    /// <summary>Manual bring-a-drive-online: a folder picker, and whatever it
    /// points at joins the list under the filesystem-ID route.</summary>
    async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Add a folder or disk to Normemex", Multiselect = false };
        if (dlg.ShowDialog(this) != true) return;
        // AddFolderAsync yields an error message or null; only a message is shown, as information.
        if (await _m.AddFolderAsync(dlg.FolderName) is { } error)
            MessageBox.Show(this, error, "Normemex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    void Selects_Click(object sender, RoutedEventArgs e) => App.Current.ShowSelects();

    void MenuMark_Click(object sender, RoutedEventArgs e)
    {
        var (_, item) = MenuTarget(sender);
        if (item is null) return;
        // Folders and files that are not video or audio get an explanation instead of the mark
        // window.
        if (item.IsDir || item.File.Kind is not (FileKind.Video or FileKind.Audio))
        {
            MessageBox.Show(this, "In and out marks are for video and audio files.", "Normemex");
            return;
        }
        App.Current.MarkInOut(item);
    }

    // —— Open ——
    void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement confirms the double-click landed on an item, so a double-click on
        // the scrollbar or on empty space does not open the item that is still selected.
        if (sender is ListBox list && list.SelectedItem is EntryItem item
            && e.OriginalSource is DependencyObject d
            && ItemsControl.ContainerFromElement(list, d) is not null)
            OpenItem(item, reveal: false);
    }

    void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ListBox list) return;
        var item = list.SelectedItem as EntryItem;
        switch (e.Key)
        {
            case Key.Enter when item is not null:
                OpenItem(item, Keyboard.Modifiers == ModifierKeys.Control);
                e.Handled = true;
                break;
            case Key.Space when item is not null:
                Preview(list, item);
                e.Handled = true;
                break;
            case Key.M when item is not null && !item.IsDir
                && item.File.Kind is FileKind.Video or FileKind.Audio:
                App.Current.MarkInOut(item);
                e.Handled = true;
                break;
            // Backspace goes up a folder only in the entry lists, never in search results.
            case Key.Back when list == EntryList || list == EntryGrid:
                _m.GoUp();
                e.Handled = true;
                break;
        }
    }

    void OpenItem(EntryItem item, bool reveal)
    {
        // While browsing, a folder navigates in place; while searching or revealing, it goes to
        // Open like any file.
        if (item.IsDir && !reveal && !_m.IsSearching) { _m.CurrentFolder = item.File.Path; return; }
        _m.Open(item, reveal);
    }

    /// <summary>Space: QuickLook-style preview over the current list, with arrow/space
    /// navigation that keeps the list's own selection in step.</summary>
    void Preview(ListBox list, EntryItem item)
    {
        // The preview gets a snapshot of the list's items, and an item missing from it falls back
        // to index 0.
        var items = list.Items.OfType<EntryItem>().ToList();
        var win = new PreviewWindow(_m, items, Math.Max(0, items.IndexOf(item)))
        {
            Owner = this,
        };
        // Each move in the preview is mirrored into the list's selection, so the list shows where
        // the preview stopped.
        win.Moved += i =>
        {
            list.SelectedIndex = i;
            list.ScrollIntoView(list.SelectedItem);
        };
        // ShowDialog blocks until the preview closes, and then keyboard focus returns to the
        // selected item's container.
        win.ShowDialog();
        (list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem)?.Focus();
    }

    /// <summary>Which list a context-menu entry refers to — the one it was opened on.</summary>
    static (ListBox List, EntryItem? Item) MenuTarget(object sender)
    {
        // A menu item's Parent is the ContextMenu, whose PlacementTarget is the list it opened on.
        // The ! only silences the nullable warning: a null list still comes back as null, with a
        // null Item.
        var list = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as ListBox;
        return (list!, list?.SelectedItem as EntryItem);
    }

    void MenuOpen_Click(object sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender).Item is { } i) OpenItem(i, reveal: false);
    }

    void MenuReveal_Click(object sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender).Item is { } i) _m.Open(i, reveal: true);
    }

    void MenuPreview_Click(object sender, RoutedEventArgs e)
    {
        var (list, item) = MenuTarget(sender);
        if (list is not null && item is not null) Preview(list, item);
    }

    void MenuShowFolder_Click(object sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender).Item is { } i) _m.ShowInLibrary(i);
    }

    void MenuCopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender).Item is not { } item) return;
        // A drive with no MountRoot gets a bracketed name as its root, so drive "Card A" and file
        // "DCIM/a.mp4" give "[Card A]\DCIM\a.mp4".
        var root = item.Drive.MountRoot ?? $"[{item.Drive.Name}]\\";
        Clipboard.SetText(System.IO.Path.Combine(root, item.File.Path.Replace('/', '\\')));
    }

    void MenuCopyName_Click(object sender, RoutedEventArgs e)
    {
        if (MenuTarget(sender).Item is { } i) Clipboard.SetText(i.Name);
    }

    // —— Breadcrumbs ——
    void Crumb_Click(object sender, RoutedEventArgs e)
    {
        // Each crumb's Tag holds the folder path it leads to.
        if (sender is FrameworkElement { Tag: string folder }) _m.CurrentFolder = folder;
    }

    // —— Drive pane ——
    void OpenDrive_Click(object sender, RoutedEventArgs e)
    {
        // Only a drive with a mount root can be opened. The root is quoted for explorer, and the
        // returned Process handle is disposed at once.
        if (_m.SelectedDrive?.Drive.MountRoot is { } root)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{root}\"") { UseShellExecute = false })?.Dispose();
    }

    void Rescan_Click(object sender, RoutedEventArgs e)
    {
        if (_m.SelectedDrive is { } d) _m.Rescan(d);
    }

    void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (_m.SelectedDrive is not { } d) return;
        // Ask returns null on cancel, and then nothing is renamed.
        var name = TextPrompt.Ask(this, "Rename drive", "Name shown in Normemex (the drive itself isn't changed):", d.Name);
        if (name is not null) _m.Rename(d, name);
    }

    void More_Click(object sender, RoutedEventArgs e)
    {
        if (_m.SelectedDrive is not { } d) return;
        var menu = new ContextMenu { PlacementTarget = MoreButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The header capitalises the colour key's first letter, so "teal" shows as "Teal", and the
        // item whose key matches the drive's colour is checked.
        foreach (var (key, _) in Theme.DriveColors)
        {
            var mi = new MenuItem
            {
                Header = char.ToUpperInvariant(key[0]) + key[1..],
                IsChecked = d.Drive.Color == key,
                // WPF marks checkables' Icon slot — the colour has to ride there,
                // or every swatch but the checked one is invisible.
                Icon = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = Theme.DriveBrush(key) },
            };
            mi.Click += (_, _) => _m.SetColor(d, key);
            menu.Items.Add(mi);
        }
        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = "Remove from Normemex…" };
        remove.Click += (_, _) =>
        {
            // The drive is removed only when OK is chosen in the confirmation.
            if (MessageBox.Show(this, $"Remove “{d.Name}” and its thumbnails from Normemex?\n\nNothing on the drive is touched. It won't be offered again when plugged in; you can add it back from Settings.",
                "Remove drive", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                _m.Remove(d);
        };
        menu.Items.Add(remove);
        menu.IsOpen = true;
    }
}
