/*
 * Shows the catalog's duplicate-file sets and a per-drive backup report, and lets the user mark a
 * set as intentional. Load reads the current filter and checkbox, queries the catalog on a worker
 * thread and fills the set list, summary and backup text on the UI thread. Selecting a set runs
 * ShowCopies, which lists that set's copies for the reveal and library buttons. Scheduler batches
 * of the "copies" pass trigger a throttled reload. Non-Pro users get only an upsell page, with no
 * catalog queries and no event subscriptions.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Normemex.Core;

namespace Normemex.App;

/// <summary>
/// Files the catalog has found more than once, and where their copies live. Display only: Normemex
/// decides that two files hold the same bytes, never that one of them should go.
/// </summary>
public sealed class DuplicatesWindow : Window
{
	/// <summary>
	/// Supplies the catalog, the scheduler and the Pro flag; it is read from both the UI thread and
	/// the worker in Load.
	/// </summary>
	readonly AppModel _m;
	readonly TextBlock _summary = Ux.Text("", "Sub", 13, wrap: true), _backup = Ux.Text("", "Sub", wrap: true);
	readonly ListBox _sets = new() { Style = Ux.S("PlainList") }, _copies = new() { Style = Ux.S("PlainList") };
	/// <summary>
	/// Created only on the Pro path, so it stays null behind the upsell page; ShowCopies checks for
	/// that.
	/// </summary>
	Button? _ok;
	readonly CheckBox _showReviewed = new()
	{
		Content = "Show ones I marked OK", VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(12, 0, 0, 0),
	};
	/// <summary>
	/// Each button's Tag holds its filter so Load can tell which one to highlight.
	/// </summary>
	readonly List<Button> _filters = [];
	DuplicateFilter _filter;
	/// <summary>
	/// Bumped by every Load and captured by its continuation. If load 1 finishes after load 2 has
	/// started, 1 != 2 and its results are thrown away.
	/// </summary>
	int _gen;
	/// <summary>
	/// Starts at construction time, so no automatic reload happens in the first 15 seconds after
	/// the window opens.
	/// </summary>
	DateTime _lastAuto = DateTime.UtcNow;

	public DuplicatesWindow(AppModel m)
	{
		_m = m;
		Ux.Dress(this, "Duplicates · Normemex", 980, 700);
		MinWidth = 700;
		MinHeight = 460;

		// Returning here skips the BatchDone subscription and the first Load, so the upsell page
		// never touches the catalog.
		if (!m.IsPro)
		{
			Content = Ux.Upsell("Find copies across every drive",
				"See which files exist on more than one drive, how much space the extra copies take, and which drives hold the only copy of your work. Works on drives that aren't plugged in.");
			return;
		}

		var page = new DockPanel { Margin = new Thickness(24, 20, 24, 18) };

		var head = new StackPanel();
		head.Children.Add(Ux.Heading("Duplicates"));
		_summary.Margin = new Thickness(0, 6, 0, 0);
		head.Children.Add(_summary);
		var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 10) };
		(string Label, DuplicateFilter Filter, string Tip)[] options =
		{
			("All", DuplicateFilter.All, "Every set of copies"),
			("Different drives", DuplicateFilter.CrossDrive, "The same file on two or more drives (useful for backups)"),
			("Same drive", DuplicateFilter.SameDrive, "Extra copies sitting on one drive (wasted space)"),
		};
		foreach (var (label, filter, tip) in options)
		{
			// Each lambda captures its own iteration's filter, so every button applies its own
			// value before reloading.
			var b = Ux.Button(label, () => { _filter = filter; Load(); }, false, tip);
			b.Tag = filter;
			_filters.Add(b);
			filters.Children.Add(b);
		}
		// Whether reviewed sets are included is part of the query, so both states reload.
		_showReviewed.Checked += (_, _) => Load(); _showReviewed.Unchecked += (_, _) => Load();
		filters.Children.Add(_showReviewed);
		head.Children.Add(filters);
		// The header is docked top and the backup box bottom before the grid is added, so the
		// grid, as the last child, fills the space between them.
		DockPanel.SetDock(head, Dock.Top);
		page.Children.Add(head);

		var backupBox = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
		backupBox.Children.Add(new TextBlock { Text = "BACKUP CHECK", Style = Ux.S("SectionLabel"), Margin = new Thickness(0, 0, 0, 4) });
		backupBox.Children.Add(_backup);
		var note = Ux.Text("Duplicates are matched by exact size and sampled content. Files under 256 KB are skipped. "
			+ "Normemex never deletes or moves anything; open a copy's folder to deal with it yourself.", "Sub", wrap: true);
		note.Margin = new Thickness(0, 8, 0, 0);
		backupBox.Children.Add(note);
		DockPanel.SetDock(backupBox, Dock.Bottom);
		page.Children.Add(backupBox);

		var split = new Grid();
		split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

		_sets.ItemTemplate = SetTemplate();
		// Picking a set rebuilds the copy list and the label and enabled state of the OK button.
		_sets.SelectionChanged += (_, _) => ShowCopies();
		var setsBox = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = _sets, Margin = new Thickness(0, 0, 10, 0) };
		setsBox.SetResourceReference(Border.BorderBrushProperty, "Line");
		split.Children.Add(setsBox);

		var right = new DockPanel();
		var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
		// Both actions do nothing while no copy is selected.
		actions.Children.Add(Ux.Button("Show in File Explorer", () => { if (_copies.SelectedItem is CopyRow c) RevealCopy(c); }, false, "Opens the folder with this copy selected"));
		actions.Children.Add(Ux.Button("Show in Normemex", () => { if (_copies.SelectedItem is CopyRow c) ShowInLibrary(c); }));
		_ok = Ux.Button("Mark as OK, keep these copies", ToggleReviewed, false,
			"Hide this set: the copies are intentional. It comes back if another copy appears.");
		actions.Children.Add(_ok);
		DockPanel.SetDock(actions, Dock.Bottom);
		right.Children.Add(actions);

		_copies.ItemTemplate = CopyTemplate();
		_copies.MouseDoubleClick += (_, _) => { if (_copies.SelectedItem is CopyRow c) RevealCopy(c); };
		var copiesBox = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = _copies };
		copiesBox.SetResourceReference(Border.BorderBrushProperty, "Line");
		right.Children.Add(copiesBox);
		Grid.SetColumn(right, 1);
		split.Children.Add(right);

		page.Children.Add(split);
		Content = page;

		m.Scheduler.BatchDone += OnBatch;
		// Unsubscribing on close keeps the scheduler from calling OnBatch on a window that is
		// gone.
		Closed += (_, _) => m.Scheduler.BatchDone -= OnBatch;
		Load();
	}

	/// <summary>New copies get compared in the background. Re-read the list at most every 15 seconds after such a batch.</summary>
	void OnBatch(string pass, int _)
	{
		// Only the "copies" pass matters here. With the last reload at 0 s, a batch at 10 s is
		// ignored and one at 16 s reloads.
		if (pass != "copies" || DateTime.UtcNow - _lastAuto < TimeSpan.FromSeconds(15)) return;
		// A selected set is left alone so the list doesn't change under the user.
		_lastAuto = DateTime.UtcNow;
		// The timestamp moves even when the reload is skipped for a selected set. The check and
		// the reload run on the window's dispatcher, where _sets may be read.
		Dispatcher.BeginInvoke(() => { if (_sets.SelectedItem is null) Load(); });
	}

	/// <summary>
	/// In the row, the wasted-space text docks right and the name-and-details stack fills the rest,
	/// with long names trimmed by an ellipsis.
	/// </summary>
	static DataTemplate SetTemplate()
	{
		var root = new FrameworkElementFactory(typeof(DockPanel));
		root.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 8, 12, 8));

		var wasted = new FrameworkElementFactory(typeof(TextBlock));
		wasted.SetBinding(TextBlock.TextProperty, new Binding(nameof(SetRow.Wasted)));
		wasted.SetValue(DockPanel.DockProperty, Dock.Right);
		wasted.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		wasted.SetValue(FrameworkElement.StyleProperty, Ux.S("Sub"));
		root.AppendChild(wasted);

		var text = new FrameworkElementFactory(typeof(StackPanel));
		var name = new FrameworkElementFactory(typeof(TextBlock));
		name.SetBinding(TextBlock.TextProperty, new Binding(nameof(SetRow.Name)));
		name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
		name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
		text.AppendChild(name);
		var line = new FrameworkElementFactory(typeof(TextBlock));
		line.SetBinding(TextBlock.TextProperty, new Binding(nameof(SetRow.Line)));
		line.SetValue(FrameworkElement.StyleProperty, Ux.S("Sub"));
		text.AppendChild(line);
		root.AppendChild(text);

		return new DataTemplate { VisualTree = root };
	}

	static DataTemplate CopyTemplate()
	{
		var root = new FrameworkElementFactory(typeof(StackPanel));
		root.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 7, 12, 7));
		var where = new FrameworkElementFactory(typeof(TextBlock));
		where.SetBinding(TextBlock.TextProperty, new Binding(nameof(CopyRow.Where)));
		where.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
		root.AppendChild(where);
		var state = new FrameworkElementFactory(typeof(TextBlock));
		state.SetBinding(TextBlock.TextProperty, new Binding(nameof(CopyRow.State)));
		state.SetValue(FrameworkElement.StyleProperty, Ux.S("Sub"));
		root.AppendChild(state);
		return new DataTemplate { VisualTree = root };
	}

	/// <summary>
	/// Holds display text built on the worker, so the template only binds strings.
	/// </summary>
	sealed record SetRow(DuplicateSet Set, string Name, string Line, string Wasted);

	/// <summary>
	/// Keeps the file record and its drive so the reveal and library actions can work from the
	/// selected row alone.
	/// </summary>
	sealed record CopyRow(FileRecord File, Drive Drive, string Where, string State);

	void Load()
	{
		// Highlight the chosen filter.
		foreach (var b in _filters)
			b.Style = Ux.S(Equals(b.Tag, _filter) ? "Primary" : "Flat");

		// Query off the UI thread; results from an older load are dropped.
		var gen = ++_gen;
		// Filter, checkbox state and catalog are copied on the UI thread because the worker must
		// not read controls.
		var filter = _filter;
		var reviewed = _showReviewed.IsChecked == true;
		var catalog = _m.Catalog;
		Task.Run(() =>
		{
			var summary = catalog.DuplicateSummary();
			var drives = catalog.Drives().ToDictionary(d => d.Id);
			var rows = new List<SetRow>();
			// This window fetches 300 sets and then one query per set for its copies, to list the drives they're on.
			foreach (var s in catalog.DuplicateSets(filter, reviewed))
			{
				var copies = catalog.DuplicateCopies(s.Size, s.Hash);
				// Drive IDs missing from the drive list show as "?". Distinct lists each drive
				// once, even when it holds several copies.
				var onDrives = copies.Select(c => drives.TryGetValue(c.DriveId, out var d) ? d.Name : "?").Distinct().ToList();
				// A set whose copies query comes back empty is named "(gone)".
				rows.Add(new SetRow(s, copies.FirstOrDefault()?.Name ?? "(gone)",
					$"{s.Copies} copies · {Fmt.Bytes(s.Size)} each · on {string.Join(", ", onDrives)}{(s.Reviewed ? " · marked OK" : "")}",
					Fmt.Bytes(s.Wasted) + " extra"));
			}

			// Drives with nothing to report on are left out.
			var backing = new StringBuilder();
			foreach (var d in drives.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
			{
				var b = catalog.BackupStatus(d.Id);
				// A drive with no backup total gets no line at all.
				if (b.Total == 0) continue;
				var readErrors = catalog.ReadFailureCount(d.Id);
				backing.Append($"{d.Name}: {b.BackedPercent}% is also on another cataloged drive ({Fmt.Bytes(b.Alone)} is only here"
					+ $"{(b.Unknown > 0 ? ", " + Fmt.Bytes(b.Unknown) + " not checked yet" : "")})."
					+ (readErrors > 0 ? $" {Fmt.Count(readErrors, "file", "files")} that used to read fine could not be read on the last pass. That can mean a failing disk or cable." : "")
					+ "\n");
			}
			return (summary, rows, backing: backing.ToString().TrimEnd());
		}).ContinueWith(t =>
		{
			// A stale load updates nothing, not even its error text.
			if (gen != _gen) return;
			// On failure only the summary changes; the set list and backup text keep their
			// previous contents.
			if (t.IsFaulted) { _summary.Text = "Couldn't read the catalog: " + t.Exception?.InnerException?.Message; return; }
			var (s, rows, backing) = t.Result;
			// The empty message appears only when sets, files still to check and reviewed sets are
			// all zero. With 0 sets but 5 files unchecked, the full summary shows instead.
			_summary.Text = s.Sets == 0 && s.StillToCheck == 0 && s.Reviewed == 0
				? "No duplicate files found. Normemex checks while drives are plugged in."
				: $"{Fmt.Count(s.Sets, "set", "sets")} with copies · {Fmt.Bytes(s.Wasted)} in extra copies. "
					+ $"{s.CrossSets:N0} on more than one drive ({Fmt.Bytes(s.CrossBytes)} in the copies on other drives), "
					+ $"{s.SameSets:N0} with extra copies on the same drive ({Fmt.Bytes(s.SameBytes)})."
					+ (s.Reviewed > 0 ? $" You've marked {s.Reviewed:N0} as OK." : "")
					+ (s.StillToCheck > 0 ? $"\n{s.StillToCheck:N0} files still need checking for copies. Normemex checks them on its own while their drives are plugged in." : "")
					+ (rows.Count >= 300 ? "\nShowing the 300 with the most wasted space. Mark sets as OK and the next ones appear." : "");
			_sets.ItemsSource = rows;
			_backup.Text = backing.Length > 0 ? backing : "Nothing to report yet.";
			// Called after the list is replaced so the copy pane and OK button match whatever is
			// selected now.
			ShowCopies();
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	void ShowCopies()
	{
		// With nothing selected the copy pane is emptied and OK is disabled, so ToggleReviewed
		// cannot be reached without a set.
		if (_sets.SelectedItem is not SetRow row) { _copies.ItemsSource = null; if (_ok != null) _ok.IsEnabled = false; return; }
		if (_ok != null)
		{
			// The same button marks a set as OK or undoes it, depending on the set's current flag.
			_ok.IsEnabled = true; _ok.Content = row.Set.Reviewed ? "Undo: needs review again" : "Mark as OK, keep these copies";
		}
		// Runs on the UI thread, so the copy list and drive names come straight from the catalog
		// on each selection change.
		var drives = _m.Catalog.Drives().ToDictionary(d => d.Id);
		var rows = new List<CopyRow>();
		// Rows whose drive isn't in the catalog can't be shown or revealed; they'd sit here unclickable.
		foreach (var f in _m.Catalog.DuplicateCopies(row.Set.Size, row.Set.Hash).Where(f => drives.ContainsKey(f.DriveId)))
			rows.Add(new CopyRow(f, drives[f.DriveId],
				drives[f.DriveId].Name + " › " + f.Path.Replace("/", " › "),
				(drives[f.DriveId].IsMounted ? "plugged in" : "unplugged") + " · modified " + Fmt.Date(f.Modified)));
		_copies.ItemsSource = rows;
	}

	void ToggleReviewed()
	{
		if (_sets.SelectedItem is not SetRow row) return;
		// Load runs afterwards, so a newly marked set drops out of the list unless reviewed sets
		// are shown.
		_m.Catalog.MarkDuplicateReviewed(row.Set, !row.Set.Reviewed);
		Load();
	}

	void RevealCopy(CopyRow c)
	{
		// A null path or a file that is not on disk is treated as the drive being unplugged, and
		// the user is asked to connect it.
		var path = c.File.FullPath(c.Drive);
		if (path != null && File.Exists(path)) { Ux.Reveal(path); return; }
		MessageBox.Show(this, $"Plug in {c.Drive.Name} to open this copy's folder.", "Normemex");
	}

	void ShowInLibrary(CopyRow c)
	{
		// Build the item directly from the copy's record and drive.
		App.Current.ShowLibraryAt(new EntryItem(c.File, c.Drive, "", _m.Catalog.Paths));
	}
}
