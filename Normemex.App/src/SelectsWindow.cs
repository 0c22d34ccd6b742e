/*
 * Lists the catalog's clip selects, lets the user reorder, annotate and remove them, and writes
 * them to a file for an editing program. Users without Pro get an upsell panel instead. For
 * everyone else the constructor builds the layout, subscribes Load to the model's SelectsChanged
 * event and unsubscribes when the window closes. Each edit goes through _m.Catalog and then
 * reloads the list, passing the touched select's id so the highlight survives the rebuild. Export
 * reads the selects fresh from the catalog, asks for a file name, writes the file and offers to
 * reveal it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Normemex.Core;
using MediaColors = System.Windows.Media.Colors;

namespace Normemex.App;

/// <summary>Clip selects (in/out marks): review, reorder, exports.</summary>
public sealed class SelectsWindow : Window
{
    readonly AppModel _m;
    readonly ListBox _list = new() { Style = Ux.S("PlainList") };
    readonly TextBlock _summary = Ux.Text("", "Sub", 13, true);

    /// <summary>
    /// The item template binds to Title and Line by property name through nameof, so renaming these
    /// properties keeps the bindings aligned.
    /// </summary>
    sealed record Row(Select Select, string Title, string Line);

    public SelectsWindow(AppModel m)
    {
        _m = m;
        Ux.Dress(this, "Selects · Normemex", 820, 620);
        MinWidth = 620;
        MinHeight = 420;

        // Returning here leaves the list unbuilt and attaches no SelectsChanged handler, so this
        // path needs no unsubscribe.
        if (!m.IsPro)
        {
            Content = Ux.Upsell("Selects are part of Pro",
                "Mark in and out points in clips on any drive and send them to DaVinci Resolve or Premiere Pro.");
            return;
        }

        var root = new DockPanel { Margin = new Thickness(24, 20, 24, 18) };

        var header = new StackPanel();
        header.Children.Add(Ux.Heading("Selects"));
        _summary.Margin = new Thickness(0, 6, 0, 12);
        header.Children.Add(_summary);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var reorder = new WrapPanel();
        reorder.Children.Add(Ux.Button("Move Up", () => Move(-1)));
        reorder.Children.Add(Ux.Button("Move Down", () => Move(1)));
        reorder.Children.Add(Ux.Button("Edit Note", EditNote));
        reorder.Children.Add(Ux.Button("Remove", Remove, false, "Remove this select (the clip isn't touched)"));
        reorder.Children.Add(Ux.Button("Remove All", RemoveAll));
        footer.Children.Add(reorder);
        footer.Children.Add(new TextBlock { Text = "EXPORT", Style = Ux.S("SectionLabel"),
            Margin = new Thickness(0, 16, 0, 6) });
        var exports = new WrapPanel();
        exports.Children.Add(Ux.Button("For DaVinci Resolve (FCPXML)…",
            () => Export(SelectsFormat.Fcpxml), true, "Also opens in Final Cut Pro on a Mac"));
        exports.Children.Add(Ux.Button("For Premiere Pro (XML)…", () => Export(SelectsFormat.Premiere)));
        exports.Children.Add(Ux.Button("EDL…", () => Export(SelectsFormat.Edl), false,
            "A plain cut list nearly every editing program reads"));
        footer.Children.Add(exports);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // The item template is built in code: a semibold title over a wrapping subline, bound to
        // Row.Title and Row.Line.
        var template = new FrameworkElementFactory(typeof(StackPanel));
        template.SetValue(MarginProperty, new Thickness(12, 8, 12, 8));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Row.Title)));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        template.AppendChild(title);
        var line = new FrameworkElementFactory(typeof(TextBlock));
        line.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Row.Line)));
        line.SetValue(FrameworkElement.StyleProperty, Ux.S("Sub"));
        line.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        template.AppendChild(line);
        _list.ItemTemplate = new DataTemplate { VisualTree = template };
        _list.KeyDown += (_, a) =>
        {
            // The Delete key goes through Remove, so it still asks for confirmation and does
            // nothing without a selected row.
            if (a.Key == System.Windows.Input.Key.Delete) { Remove(); a.Handled = true; }
        };

        var border = new Border
        {
            Child = _list, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        root.Children.Add(border);

        Content = root;
        // The model holds this handler. Unsubscribing on Closed stops it from reloading a closed
        // window and from keeping that window alive.
        m.SelectsChanged += Load;
        Closed += (_, _) => m.SelectsChanged -= Load;
        Load();
    }

    void Load() => Load(null);

    void Load(long? keepId)
    {
        // With no id passed in, the current selection's id is kept, so a reload triggered by
        // SelectsChanged keeps the highlight. If that select is gone, FirstOrDefault yields null
        // and nothing is selected.
        keepId ??= (_list.SelectedItem as Row)?.Select.Id;
        var selects = _m.Catalog.Selects();
        var drives = _m.Catalog.Drives().ToDictionary(d => d.Id);
        // Rows are numbered from 1 in catalog order. Line reads as "in to out (length) · drive".
        // It shows "?" when the drive id isn't in the catalog and adds "(unplugged)" only for a
        // known drive that isn't mounted. The note is appended only if it is non-empty.
        var rows = selects.Select((s, i) =>
        {
            drives.TryGetValue(s.DriveId, out var drive);
            return new Row(s, $"{i + 1}.  {s.Name}",
                $"{Ux.Seconds(s.In)} to {Ux.Seconds(s.Out)} ({Ux.Seconds(s.Length)}) · " +
                $"{drive?.Name ?? "?"}{(drive is { IsMounted: false } ? " (unplugged)" : "")}" +
                (s.Note.Length > 0 ? " · " + s.Note : ""));
        }).ToList();

        _list.ItemsSource = rows;
        _list.SelectedItem = rows.FirstOrDefault(r => r.Select.Id == keepId);

        // A drive id missing from the dictionary gives null, which fails the pattern too, so
        // unknown drives count as offline along with unmounted ones. For example, three selects,
        // one on an unmounted drive and one on an unknown drive, give 2.
        var offline = selects.Count(s => drives.GetValueOrDefault(s.DriveId) is not { IsMounted: true });
        _summary.Text = selects.Count == 0
            ? "No selects yet. Right-click a video or audio file in search results or on a drive page " +
              "and choose Mark In and Out. Marking needs the drive plugged in; exporting doesn't."
            : $"{Fmt.Count(selects.Count, "select", "selects")} · {Ux.Seconds(selects.Sum(s => s.Length))} in all." +
              (offline > 0 ? $" {offline} on unplugged {(offline == 1 ? "drive imports" : "drives import")} as offline media and relink when plugged in." : "");
    }

    void Move(int by)
    {
        if (_list.SelectedItem is not Row row) return;
        // The order is rebuilt from a fresh catalog read, and the selected id is swapped with its
        // neighbour. For example, with ids [7, 9, 4], 9 selected and by -1: at is 1 and to is 0,
        // which gives [9, 7, 4].
        var ids = _m.Catalog.Selects().Select(s => s.Id).ToList();
        var at = ids.IndexOf(row.Select.Id);
        var to = at + by;
        // At either end, to falls outside 0..Count-1 and nothing changes. at < 0 covers a row
        // whose select has left the catalog since the list was loaded.
        if (at < 0 || to < 0 || to >= ids.Count) return;
        (ids[at], ids[to]) = (ids[to], ids[at]);
        _m.Catalog.ReorderSelects(ids);
        Load(row.Select.Id);
    }

    void EditNote()
    {
        if (_list.SelectedItem is not Row row) return;
        var note = TextPrompt.Ask(this, "Note",
            $"A note for this select ({row.Select.Name}):", row.Select.Note);
        // A null answer leaves the note unchanged. Any other string is saved, including an empty
        // one, which Load then leaves out of the row line.
        if (note is null) return;
        _m.Catalog.SetSelectNote(row.Select.Id, note);
        Load(row.Select.Id);
    }

    void Remove()
    {
        if (_list.SelectedItem is not Row row) return;
        if (MessageBox.Show(this, "Remove this select?\n\nThe clip itself is not touched.",
                "Selects", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        _m.Catalog.RemoveSelect(row.Select.Id);
        // The removed select's id no longer matches any row, so after this reload nothing is
        // selected.
        Load();
    }

    void RemoveAll()
    {
        // With nothing to remove, no confirmation is shown.
        if (_m.Catalog.Selects().Count == 0) return;
        if (MessageBox.Show(this, "Remove every select?\n\nThe clips themselves are not touched.",
                "Selects", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        _m.Catalog.ClearSelects();
        Load();
    }

    void Export(SelectsFormat format)
    {
        // Each export item pairs a select with the path the catalog resolves for it.
        var items = _m.Catalog.Selects()
            .Select(s => new SelectsExport.Item(s, _m.Catalog.SelectPath(s))).ToList();
        if (items.Count == 0)
        {
            MessageBox.Show(this, "There are no selects to export yet.", "Selects");
            return;
        }

        var title = SelectsExport.DefaultTitle();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export selects",
            FileName = new string(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray())
                       + "." + SelectsExport.Extension(format),
            DefaultExt = "." + SelectsExport.Extension(format),
            Filter = format switch
            {
                SelectsFormat.Fcpxml => "FCPXML (DaVinci Resolve, Final Cut Pro)|*.fcpxml",
                SelectsFormat.Premiere => "Premiere Pro XML|*.xml",
                _ => "EDL|*.edl",
            },
        };
        // ShowDialog returns a nullable bool; anything other than true is treated as cancel.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(dialog.FileName, SelectsExport.Write(format, items, title),
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Couldn't save the file: " + ex.Message, "Selects",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The EDL hint warns that clip timecode is assumed to start at zero and steers the user to
        // the XML formats for cameras that record their own timecode.
        var how = format switch
        {
            SelectsFormat.Fcpxml => "In DaVinci Resolve: File › Import › Timeline, and pick this file.",
            SelectsFormat.Premiere => "In Premiere Pro: File › Import, and pick this file. In Resolve: File › Import › Timeline.",
            _ => "In your editing program, import this file as a timeline (EDL). It assumes each clip's timecode " +
                 "starts at zero; use the XML formats for cameras that record their own timecode.",
        };
        var reveal = MessageBox.Show(this,
            $"Exported {Fmt.Count(_m.Catalog.Selects().Count, "select", "selects")}.\n\n{how}\n\nShow the file in File Explorer?",
            "Selects exported", MessageBoxButton.YesNo, MessageBoxImage.Information);
        // The file is revealed only when the user answers Yes.
        if (reveal == MessageBoxResult.Yes) Ux.Reveal(dialog.FileName);
    }
}
