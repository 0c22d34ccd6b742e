using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Normemex.App.Shell;
using Normemex.Core;
using Normemex.Core.Ai;
using License = Normemex.Core.License;

namespace Normemex.App;

/// <summary>
/// Everything the window shows and everything the buttons do.
/// Model-owned observable state; no MVVM framework.
/// </summary>
public sealed class AppModel : Observable, IDisposable
{
    public Catalog Catalog { get; }
    public DriveManager Manager { get; }
    public Scheduler Scheduler { get; }
    public Searcher Searcher { get; }

    public event Action<string, string>? Notify;
    public event Action<VolumeInfo>? NewDrive;
    public event Action<VolumeInfo, Drive, double>? SameDriveQuestion;

    public ObservableCollection<DriveItem> Drives { get; } = new();
    public ObservableCollection<EntryItem> Entries { get; } = new();
    public ObservableCollection<EntryItem> Results { get; } = new();
    public ObservableCollection<Crumb> Crumbs { get; } = new();
    public WindowsOcr Ocr { get; } = new();

    public const string PricingUrl = "https://harborlight.example/normemex/#pricing";
    public const string HelpUrl = "https://harborlight.example/normemex/help/";
    public const string SupportMail = "support@harborlight.example";

    private readonly Dispatcher _ui;
    private readonly DispatcherTimer _searchDelay;
    private int _searchGen;
    private DriveItem? _selectedDrive;

    // Smart search.
    public Smart Smart { get; }
    private readonly SemanticSearch _semantic;

    public Searcher NewSearcher(int limit) =>
        new(Catalog) { Limit = limit, VectorLeg = _semantic.Search };

    public AppModel(Catalog catalog)
    {
        Catalog = catalog;
        _ui = Dispatcher.CurrentDispatcher;
        Manager = new DriveManager(catalog);

        Scheduler = new Scheduler(catalog)
        {
            OnBattery = () => System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline,
            PauseOnBattery = catalog.Setting("pauseOnBattery") != "0",
            UserPaused = catalog.Setting("pausedByUser") == "1"
        };

        Smart = new Smart(new ModelStore(catalog.Paths));
        _semantic = new SemanticSearch(catalog, Smart);

        // Passes run cheapest-first.
        Scheduler.Passes.Add(new ThumbnailPass(catalog, new ShellThumbnailer()));
        Scheduler.Passes.Add(new TextPass(catalog));
        Scheduler.Passes.Add(new OcrPass(catalog, Ocr));
        Scheduler.Passes.Add(new TagsPass(catalog, Smart, new WpfPixelLoader()));
        Scheduler.Passes.Add(new EmbeddingPass(catalog, Smart));
        Scheduler.Passes.Add(new ScenePass(catalog, Smart, Ocr));

        Searcher = NewSearcher(200);

        // Defaults when the setting has never been written: "auto" for results and "list" for the
        // drive page.
        _layout = catalog.Setting("searchResultsLayout") ?? "auto";
        _driveLayout = catalog.Setting("drivePageLayout") ?? "list";

        _searchDelay = new DispatcherTimer(
            TimeSpan.FromMilliseconds(180), DispatcherPriority.Background,
            (_, _) => { _searchDelay!.Stop(); RunSearch(); }, _ui);
        // The DispatcherTimer constructor that takes a handler starts the timer at once. Stopping
        // it here means the first tick comes only after SearchText restarts it. The handler also
        // stops the timer, so a burst of typing gives exactly one RunSearch, 180 ms after the last
        // keystroke.
        _searchDelay.Stop();

        // Drive and scheduler events arrive on background threads. Every handler is queued to the
        // UI thread because each one touches observable collections or bound properties.
        Manager.OnEvent += e => _ui.BeginInvoke(() => Handle(e));
        Scheduler.StateChanged += s => _ui.BeginInvoke(() => SchedulerState = s);
        Scheduler.BatchDone += (pass, _) => _ui.BeginInvoke(() =>
        {
            // New thumbnails change what every list shows.
            if (pass == "thumbnails") RefreshThumbs();
            RefreshSummarySoon();
            RefreshMarksSoon();
        });

        // Order matters for the pass list. InitPro inserts HashPass at index 1, straight after
        // ThumbnailPass. InitPeople then inserts MetaPass after thumbnails, which pushes HashPass
        // to index 2. The resulting order is ThumbnailPass, MetaPass, HashPass, TextPass, OcrPass,
        // TagsPass, EmbeddingPass, ScenePass, SpeechPass, FacesPass. All of this is in place
        // before Start calls Scheduler.Start.
        InitPro();
        InitPeople();
    }

    public void Start()
    {
        RefreshDrives();
        RefreshSelectCount();
        Manager.Start();
        Scheduler.Start();
        // Not awaited: the window opens while old system and generated files are pruned in the
        // background.
        Task.Run(() =>
        {
            // Once at startup, before anything hashes. Old catalogs
            // may already hold these files; this is what takes them
            // out.
            Catalog.PruneWindowsSystemFiles();
            Catalog.PruneGeneratedFiles();
        });

        // Only Personal and above fetch the smart models, and never after the person has declined
        // them.
        if (Catalog.Tier >= LicenseTier.Personal
            && !Smart.Store.Installed
            && Catalog.Setting("modelsDeclined") != "1")
            _ = DownloadModelsAsync();

        StartPro();
    }

    // --- Smart search --------------------------------------------------

    public static readonly Choice[] KindChoices =
    {
        new("All", "any"), new("Video", "video"), new("Photos", "photo"),
        new("Audio", "audio"), new("Docs", "doc")
    };

    // `y2021` is the whole year; a bare number is that many days back.
    // String values keep the menus, the picker and the query separate.

    public string ModelStatus { get => _modelStatus; private set { Set(ref _modelStatus, value); RaiseStatus(); } }
    public bool DownloadingModels { get; private set; }

    /// <summary>
    /// The picker, once, if the models are not there. No prompt: a person
    /// who wants the words installed does not scroll past the sentence that
    /// offers it.
    /// </summary>
    public async Task DownloadModelsAsync()
    {
        // Re-entrancy guard. A second caller while a download runs, or once the models are
        // installed, returns at once.
        if (DownloadingModels || Smart.Store.Installed) return;
        DownloadingModels = true;
        Raise(nameof(DownloadingModels));
        ModelStatus = "Downloading smart search… 0%";
        try
        {
            // The fraction is 0 to 1 and truncated. For example, 0.537 shows as 53%.
            var progress = new Progress<double>(p => ModelStatus = $"Downloading smart search… {(int)(p * 100)}%");
            await Smart.Store.DownloadAsync(progress);
            ModelStatus = "";
            Notify?.Invoke("Smart search is ready", "Normemex now tags pictures, finds files by meaning and scans videos scene by scene.");
            Scheduler.Poke();
        }
        catch (Exception e) when (e is HttpRequestException or IOException
                                    or InvalidDataException or TaskCanceledException
                                    or UnauthorizedAccessException)
        {
            // The catalog stays, and the next launch tries again from
            // where the picker stopped.
            ModelStatus = "Smart search couldn't download: " + e.Message;
        }
        finally { DownloadingModels = false; Raise(nameof(DownloadingModels)); }
    }

    // --- Events from the drive layer ---------------------------------

    private void Handle(DriveEvent e)
    {
        // Chips depend on mounts, the drive set and finished indexes, so these events refresh them
        // before the per-event work.
        if (e is DriveEvent.DrivesChanged or DriveEvent.Mounted or DriveEvent.Unmounted or
            DriveEvent.IndexFinished)
            RefreshMarksSoon();

        switch (e)
        {
            case DriveEvent.DrivesChanged:
                RefreshDrives();
                break;

            case DriveEvent.Mounted mo:
                UpdateDrive(mo.Drive);
                break;

            case DriveEvent.Unmounted u:
                UpdateDrive(u.Drive);
                SetActivity(u.Drive.Id, "");
                // Reloads the open folder so its rows show the drive as unplugged.
                if (SelectedDrive?.Id == u.Drive.Id) LoadFolder();
                break;

            case DriveEvent.Indexing i:
                SetActivity(i.Progress.DriveId, $"Reading file names… {i.Progress.Scanned:N0}");
                break;

            case DriveEvent.IndexFinished f:
                SetActivity(f.Drive.Id, "");
                UpdateDrive(f.Drive);
                if (SelectedDrive?.Id == f.Drive.Id) LoadFolder();
                // A finished index can add matches to a search that is already on screen.
                if (IsSearching) RunSearch();
                Scheduler.Poke();
                break;

            case DriveEvent.NeedsOnboarding n:
                NewDrive?.Invoke(n.Volume);
                break;

            case DriveEvent.Ambiguous a:
                // Nothing is asked if no window is listening.
                if (SameDriveQuestion is not null) SameDriveQuestion(a.Volume, a.Candidate, a.Similarity);
                break;

            case DriveEvent.DriveLimitReached l:
                Notify?.Invoke(
                    $"{l.Volume.Name} wasn't cataloged",
                    $"The free version of Normemex catalogs {License.FreeDriveLimit} drives.");
                break;

            case DriveEvent.Unreadable un:
                // Once per plug, not once per poll. Windows offers to
                // format the drive until it is answered; one popup for it
                // is all anyone needs.
                if (!_toldUnreadable.Add(un.Volume.Root)) break;
                Notify?.Invoke(
                    $"Windows can't read {un.Volume.Root.TrimEnd('\\')}",
                    "Its format isn't one Windows reads, so Normemex can't catalog it.");
                break;

            case DriveEvent.Opened o:
                Notify?.Invoke($"{o.Drive.Name} is back", $"Opened {o.File.Name}.");
                break;
        }
    }

    /// <summary>
    /// Keyed case-insensitively, so "e:\" and "E:\" are the same root.
    /// </summary>
    private readonly HashSet<string> _toldUnreadable = new(StringComparer.OrdinalIgnoreCase);

    private void SetActivity(long driveId, string text)
    {
        var d = Drives.FirstOrDefault(x => x.Id == driveId);
        // An unknown drive id still refreshes the status line, which also reads activity.
        if (d is not null) d.Activity = text;
        RaiseStatus();
    }

    private void UpdateDrive(Drive d)
    {
        var existing = Drives.FirstOrDefault(x => x.Id == d.Id);
        // A drive not in the list yet means the set changed, so the whole sidebar is rebuilt
        // instead.
        if (existing is null) { RefreshDrives(); return; }

        // Updating the list item rather than replacing it keeps the
        // ListBox from dropping its selection on every event.
        existing.Drive = d;
        if (SelectedDrive?.Id == d.Id) Raise(nameof(SelectedDrive));
        RaiseStatus();
    }

    public void RefreshDrives()
    {
        var all = Catalog.Drives();

        // Update in place when the set of drives is the same, so the
        // sidebar's scroll position and selection survive the refresh
        // that happens every time something indexes.
        var keep = _selectedDrive?.Id;

        // The ids must match in the same order. A reorder rebuilds the list just as an added or
        // removed drive does.
        if (Drives.Select(d => d.Id).SequenceEqual(all.Select(f => f.Id)))
        {
            for (int i = 0; i < all.Count; i++) Drives[i].Drive = all[i];
        }
        else
        {
            // Activity text lives only on the list items, so it is carried across the rebuild by
            // id.
            var activity = Drives.ToDictionary(d => d.Id, d => d.Activity);
            // The sidebar writes back a null selection while the list is empty; that is not the
            // person choosing no drive, so the setter ignores it.
            _rebuilding = true;
            Drives.Clear();
            foreach (var d in all) Drives.Add(new DriveItem(d) { Activity = activity.GetValueOrDefault(d.Id, "") });
            _rebuilding = false;
        }

        var keepSelection = Drives.FirstOrDefault(d => d.Id == keep) ?? Drives.FirstOrDefault();
        // Three outcomes. If the kept id is still present, keepSelection is the rebuilt item for
        // the same drive, and only the reference is swapped, so the open folder stays put. If that
        // drive is gone, the first drive (or null) takes over and the folder goes back to the
        // root. The field is written directly rather than through SelectedDrive, because the
        // setter would always reset CurrentFolder.
        if (keepSelection != _selectedDrive && keepSelection?.Id != keep)
        {
            _selectedDrive = keepSelection;
            Raise(nameof(SelectedDrive));
            CurrentFolder = "";
        }
        else
        {
            _selectedDrive = keepSelection;
            Raise(nameof(SelectedDrive));
        }

        // Rebuilt items start without a chip, so the cached marks are applied at once rather than
        // after the next read.
        foreach (var d in Drives) ApplyMark(d);
        CheckFilterDrive();
        Raise(nameof(HasDrives));
        RaiseStatus();
        RefreshMarksSoon();
    }

    public bool HasDrives => Drives.Count > 0;

    bool _rebuilding;

    // --- Selection and navigation ------------------------------------

    public DriveItem? SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            // Reference comparison: assigning the same item again does not reset the folder.
            if (_rebuilding || ReferenceEquals(_selectedDrive, value)) return;
            _selectedDrive = value;
            Raise(nameof(SelectedDrive));
            CurrentFolder = "";
        }
    }

    /// <summary>Path relative to the drive root. "" is the root.</summary>
    public string CurrentFolder
    {
        get => _currentFolder;
        // Always reloads, even when the value is unchanged, so assigning the same folder works as
        // a refresh.
        set { _currentFolder = value; Raise(nameof(CurrentFolder)); LoadFolder(); }
    }

    private string _currentFolder = "";

    public string DriveSummary { get => _driveSummary; private set => Set(ref _driveSummary, value); }
    private string _driveSummary = "";
    private DateTime _lastSummary = DateTime.MinValue;

    public void LoadFolder()
    {
        var drive = SelectedDrive;
        // Cleared synchronously, so the old folder never shows under the new breadcrumbs while the
        // query runs.
        Crumbs.Clear();
        Entries.Clear();

        if (drive is null)
        {
            DriveSummary = "";
            TrashText = "";
            return;
        }

        Crumbs.Add(new Crumb(drive.Name, ""));
        if (CurrentFolder.Length > 0)
        {
            // Paths are '/'-separated. "A/B/C" gives crumbs A → "A", B → "A/B" and C → "A/B/C",
            // after the drive's own crumb for "".
            var parts = CurrentFolder.Split('/');
            for (int i = 0; i < parts.Length; i++)
                Crumbs.Add(new Crumb(parts[i], string.Join("/", parts[..(i + 1)])));
        }

        // Copies taken for the background read and for the staleness check below.
        long id = drive.Id;
        string folder = CurrentFolder;
        var paths = Catalog.Paths;

        // The folder query, the totals and the drive record, all off the
        // UI thread.
        Task.Run(() =>
        {
            var children = Catalog.Children(id, folder);
            return (Children: children,
                    Stats: Catalog.Stats(id),
                    Drive: Catalog.Drive(id),
                    Speech: Catalog.SpeechProgress(id),
                    Lines: Catalog.MediaLines(children));
        })
        .ContinueWith(t =>
        {
            // Dropped if the drive record is gone, or if the person moved to another drive or
            // folder while it ran.
            if (t.IsFaulted || t.Result.Drive is null ||
                SelectedDrive?.Id != id || CurrentFolder != folder) return;

            var (files, stats, drv, speech, lines) = t.Result;
            foreach (var f in files)
                Entries.Add(new EntryItem(f, drv, "", paths, mediaLine: lines.GetValueOrDefault(f.Id)));

            DriveSummary = Summary(drv, stats, speech);
            ShowTrash(drv);
            MeasureTrashIfDue(drv);
            Raise(nameof(FolderIsEmpty));
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public bool FolderIsEmpty => Entries.Count == 0;

    private string Summary(Drive d, DriveStats stats, (int Total, int Left) speechProgress)
    {
        // Free space is clamped at zero in case used bytes exceed the total. A total of 0 means
        // unknown, and no space is shown.
        string space = d.TotalBytes > 0
            ? " · " + Fmt.Bytes(Math.Max(0, d.TotalBytes - d.UsedBytes)) + " free of " + Fmt.Bytes(d.TotalBytes)
            : "";

        string basic = $"On this drive: {Fmt.Count(stats.Files, "file", "files")} in {Fmt.Count(stats.Folders, "folder", "folders")} · {Fmt.Bytes(stats.Bytes)}{space}";

        // The indexing progress is for Personal and Pro; Free shows the
        // basic line only.
        if (Catalog.Tier < LicenseTier.Personal || stats.Files == 0) return basic;

        int waiting = stats.Pending.Passes + stats.Pending.Ocr +
                      (Smart.Store.Installed ? stats.Pending.Tags : 0);
        // Example: 200 files with 50 waiting gives 75%. Floor keeps it from saying 100% while
        // anything waits. Waiting can exceed the file count, which clamps to 0%.
        int ready = (int)Math.Floor(100.0 * Math.Max(0, stats.Files - waiting) / stats.Files);
        string words = waiting == 0 ? "Search inside files: ready." : $"Search inside files: {ready}% ready.";

        int videos = stats.ByKind.GetValueOrDefault(FileKind.Video);
        // Example: 40 videos with 10 still waiting for scenes gives 75% done.
        string scenes = videos == 0 || !Smart.Store.Installed ? ""
            : stats.PendingScenes == 0 ? " Scene-by-scene video scan: done."
            : $" Scene-by-scene video scan: {(int)Math.Floor(100.0 * (videos - stats.PendingScenes) / videos)}% done.";

        string speech = "";
        int speechLeft = 0;
        // Speech progress appears only on Pro, with speech switched on and its model present. The
        // same three conditions gate the chips' speech count.
        if (Catalog.Tier >= LicenseTier.Pro && SpeechEnabled && SpeechModel.Installed)
        {
            var (total, left) = speechProgress;
            speechLeft = left;
            speech = total == 0 ? "" : left == 0 ? " Speech: done."
                : $" Speech: {(int)Math.Floor(100.0 * (total - left) / total)}% listened to.";
        }

        // The tail is added only when something is outstanding and the drive is unplugged. The &&
        // binds after the sum and the comparison.
        string tail = waiting + (scenes.Length > 0 ? stats.PendingScenes : 0) + speechLeft > 0 && !d.IsMounted
            ? " The rest is read when the drive is plugged in." : "";
        return basic + "\n" + words + scenes + speech + tail;
    }

    private void RefreshSummarySoon()
    {
        var drive = SelectedDrive;
        // At most one summary read every 3 seconds. The stamp is taken before the read, so batches
        // arriving while it runs are also skipped.
        if (drive is null || (DateTime.UtcNow - _lastSummary) < TimeSpan.FromSeconds(3)) return;
        _lastSummary = DateTime.UtcNow;

        long id = drive.Id;
        Task.Run(() => (Drive: Catalog.Drive(id), Stats: Catalog.Stats(id),
                        Speech: Catalog.SpeechProgress(id)))
            .ContinueWith(t =>
            {
                if (t.IsFaulted || t.Result.Drive is null || SelectedDrive?.Id != id) return;
                DriveSummary = Summary(t.Result.Drive, t.Result.Stats, t.Result.Speech);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public void GoUp()
    {
        if (CurrentFolder.Length == 0) return;
        int i = CurrentFolder.LastIndexOf('/');
        // "A/B" goes to "A", and "A" goes to the root.
        CurrentFolder = i < 0 ? "" : CurrentFolder[..i];
    }

    // --- Search -------------------------------------------------------

    public string SearchText
    {
        get => _searchText;
        set
        {
            // An unchanged value does nothing. Whitespace alone counts as not searching and clears
            // the results immediately, with no delay.
            if (!Set(ref _searchText, value)) return;
            Raise(nameof(IsSearching));
            _searchDelay.Stop();
            if (IsSearching == false)
            {
                Results.Clear();
                ResultSummary = "";
                RaiseLayout();
                return;
            }
            _searchDelay.Start();
        }
    }
    private string _searchText = "";

    public bool IsSearching => SearchText.Trim().Length > 0;

    public string ResultSummary { get => _resultSummary; private set => Set(ref _resultSummary, value); }
    private string _resultSummary = "";

    /// <summary>
    /// Runs the query off the UI thread and discards the answer if the
    /// query has changed while it ran. Typing fast should never paint
    /// results for a search the person has already moved on from.
    /// </summary>
    public void RunSearch()
    {
        string query = SearchText.Trim();
        if (query.Length == 0) return;

        // Only the UI thread increments the generation. Each search remembers its own number, and
        // a newer keystroke, filter change or index finish makes every earlier answer stale.
        int gen = ++_searchGen;

        var paths = Catalog.Paths;
        var chosen = ChosenFilters();
        Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            var hits = Searcher.Search(query, chosen);
            return (Hits: hits, Ms: sw.ElapsedMilliseconds);
        }).ContinueWith(t =>
        {
            // A stale answer is dropped before Results is touched. This applies to a fault as
            // well, so an old error never replaces newer results.
            if (gen != _searchGen) return;

            Results.Clear();

            if (t.IsFaulted)
            {
                // Task.Run wraps the failure in an AggregateException, so the inner exception
                // holds the readable message.
                ResultSummary = "Search couldn't run: " + t.Exception?.InnerException?.Message;
                RaiseLayout();
                return;
            }

            foreach (var r in t.Result.Hits)
                Results.Add(new EntryItem(r.File, r.Drive, r.Why, paths, r.SceneTime, r.MediaLine));

            int offline = t.Result.Hits.Count(r => !r.Drive.IsMounted);

            // An empty result has two causes with opposite fixes, and
            // telling them apart is the difference between a person who
            // tries again and one who deletes the program.
            string hint = Results.Count == 0 && chosen is null ? ProHint(query) : "";
            ResultSummary = Results.Count == 0
                ? hint.Length > 0 ? $"No file is named “{query}”. {hint}"
                  : chosen is null ? $"No results for “{query}”"
                  : $"Nothing matches “{query}” with these filters"
                : $"{Fmt.Count(Results.Count, "result", "results")}" +
                  (offline > 0 ? $" · {offline:N0} on unplugged drives" : "");

            RaiseLayout();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public string Layout
    {
        get => _layout;
        set { _layout = value; Catalog.SetSetting("searchResultsLayout", value); RaiseLayout(); }
    }
    private string _layout;

    /// <summary>
    /// In "auto", results show as a grid when at least half are video or photos. For example, 5 of
    /// 10 gives grid and 4 of 10 gives list. No results means list.
    /// </summary>
    public bool ShowGrid => _layout == "grid" ||
        (_layout == "auto" && Results.Count > 0 &&
         Results.Count(r => r.File.Kind is FileKind.Video or FileKind.Image) * 2 >= Results.Count);

    private void RaiseLayout()
    {
        Raise(nameof(Layout));
        Raise(nameof(ShowGrid));
        Raise(nameof(ShowList));
    }

    public bool ShowList => !ShowGrid;

    /// <summary>
    /// A pass has made new thumbnails: every row on the drive page and in
    /// the results picks up its own, and the window hears about it.
    /// </summary>
    private void RefreshThumbs()
    {
        foreach (var e in Entries) e.RefreshThumb();
        foreach (var e in Results) e.RefreshThumb();
        ThumbsChanged?.Invoke();
    }

    public event Action? ThumbsChanged;

    // --- Indexing status ---------------------------------------------

    public SchedulerState SchedulerState { get => _schedulerState; private set { _schedulerState = value; RaiseStatus(); } }
    private SchedulerState _schedulerState = SchedulerState.Idle;

    public bool Paused => Scheduler.UserPaused;

    public void SetPaused(bool paused)
    {
        Scheduler.UserPaused = paused;
        Catalog.SetSetting("pausedByUser", paused ? "1" : "0");
        Raise(nameof(Paused));
        RaiseStatus();
        RefreshMarksSoon();
    }

    public string StatusText
    {
        get
        {
            var activity = Drives.FirstOrDefault(d => d.Activity.Length > 0);
            if (activity is not null) return $"{activity.Name}: {activity.Activity}";

            // Downloads run quietly beside everything else, so the sentence
            // is the place that knows they are happening.
            if (_modelStatus.Length > 0) return _modelStatus;
            if (_speechStatus.Length > 0) return _speechStatus;
            if (_facesStatus.Length > 0) return _facesStatus;

            // Downloads and drive activity outrank the scheduler. A non-null Paused reason
            // outranks any pass name.
            return _schedulerState switch
            {
                { Paused: { } why } => why,
                { Pass: "thumbnails" } => "Making thumbnails…",
                { Pass: "text" } => "Reading the text inside files…",
                { Pass: "ocr" } => "Reading words in pictures and scans…",
                { Pass: "tags" } => "Looking at pictures…",
                { Pass: "meaning" } => "Learning what files are about…",
                { Pass: "scenes" } => "Scanning videos scene by scene…",
                { Pass: "copies" } => "Checking for duplicates across drives…",
                { Pass: "speech" } => "Listening to what's said in video and audio…",
                { Pass: "meta" } => "Reading camera and format details…",
                { Pass: "faces" } => "Finding people in photos and video…",
                { Pass: not null } => "Working in the background…",
                _ => Drives.Count == 0 ? ""
                     : $"Up to date · {Fmt.Count(Drives.Count, "drive", "drives")}, {Drives.Count(d => d.IsMounted)} plugged in"
            };
        }
    }

    private void RaiseStatus() => Raise(nameof(StatusText));

    // --- Commands -----------------------------------------------------

    public void Open(EntryItem e, bool reveal = false)
    {
        // A folder opened from search switches drive if needed and clears the search. The folder
        // is then shown inside the app instead of being opened in the shell.
        if (e.IsDir && !reveal)
        {
            // Stay in-app and walk into the folder.
            if (SelectedDrive?.Id != e.Drive.Id)
                SelectedDrive = Drives.FirstOrDefault(d => d.Id == e.Drive.Id);
            SearchText = "";
            CurrentFolder = e.File.Path;
            return;
        }

        try
        {
            // false is answered with the "plug in" notice rather than an error.
            if (!Manager.Open(e.File, reveal))
                Notify?.Invoke($"Plug in {e.Drive.Name}", $"{e.Name} opens as soon as {e.Drive.Name} is plugged in.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            Notify?.Invoke($"Couldn't open {e.Name}", ex.Message);
        }
    }

    /// <summary>"Show in library" from search results: return to this drive's folder.</summary>
    public void ShowInLibrary(EntryItem e)
    {
        SearchText = "";
        // Null if the drive has been removed, and then the page is empty. CurrentFolder is set
        // after the drive, because the drive setter resets it.
        SelectedDrive = Drives.FirstOrDefault(d => d.Id == e.Drive.Id);
        CurrentFolder = e.IsDir ? e.File.Path : e.File.ParentPath;
        SelectedEntryPath = e.File.Path;
    }

    public string? SelectedEntryPath { get; set; }

    public void Rescan(DriveItem d)
    {
        if (!d.IsMounted) return;
        Manager.Reindex(d.Drive);
    }

    public void Rename(DriveItem d, string name)
    {
        // Blank names are ignored. Surrounding spaces are never stored.
        if (name.Trim().Length == 0) return;
        Catalog.UpdateDrive(d.Id, name: name.Trim());
        RefreshDrives();
        LoadFolder();
    }

    public void SetColor(DriveItem d, string color)
    {
        Catalog.UpdateDrive(d.Id, color: color);
        RefreshDrives();
    }

    public void SetOcr(DriveItem d, bool on)
    {
        Catalog.UpdateDrive(d.Id, ocrEnabled: on);
        RefreshDrives();
        Scheduler.Poke();
    }

    public void Remove(DriveItem d)
    {
        Manager.Remove(d.Drive);
        RefreshDrives();
    }

    public void Dispose()
    {
        // The catalog is disposed last, since everything above was handed it.
        _minute?.Stop();
        Diagnostics.Shared.Note("quit");
        Scheduler.Dispose();
        Whisper.Dispose();
        Smart.Dispose();
        Manager.Dispose();
        Catalog.Dispose();
    }

    // --- Filters -------------------------------------------------------

    public string FilterKind { get => _filterKind; set { if (Set(ref _filterKind, value)) FiltersChanged(); } }
    public string FilterDrive { get => _filterDrive; set { if (Set(ref _filterDrive, value)) { Raise(nameof(FilterDriveText)); FiltersChanged(); } } }
    public string FilterDate { get => _filterDate; set { if (Set(ref _filterDate, value)) { Raise(nameof(FilterDateText)); FiltersChanged(); } } }

    private string _filterKind = "any", _filterDrive = "any", _filterDate = "any";

    /// <summary>Drives, for the menu.</summary>
    public List<Choice> DriveChoices()
    {
        var list = new List<Choice> { new("All drives", "any"), new("Plugged in now", "plugged") };
        // Drive filters hold the id as a decimal string. CheckFilterDrive and BuildFilters read it
        // back that way.
        list.AddRange(Drives.Select(d => new Choice(d.Name, d.Id.ToString())));
        return list;
    }

    public static List<Choice> DateChoices()
    {
        var list = new List<Choice>
        {
            new("Any date", "any"), new("Past week", "7"), new("Past month", "30"), new("Past year", "365"),
        };
        int year = DateTime.Now.Year;
        // This year and the fifteen before it, newest first, each stored as "y" plus the year.
        for (int y = year; y >= year - 15; y--) list.Add(new(y.ToString(), "y" + y));
        return list;
    }

    public string FilterDriveText => DriveChoices().FirstOrDefault(c => c.Value == _filterDrive)?.Text ?? "All drives";
    public string FilterDateText => DateChoices().FirstOrDefault(c => c.Value == _filterDate)?.Text ?? "Any date";
    public bool FiltersActive => _filterKind != "any" || _filterDrive != "any" || _filterDate != "any"
        || MediaFiltersActive;

    public void ClearFilters()
    {
        // The fields are set directly, so the search reruns once at the end rather than once per
        // field.
        _filterKind = _filterDrive = _filterDate = "any";
        ClearMediaFilters();
        Raise(nameof(FilterKind));
        Raise(nameof(FilterDriveText));
        Raise(nameof(FilterDateText));
        FiltersChanged();
    }

    private void FiltersChanged()
    {
        Raise(nameof(FiltersActive));
        if (IsSearching) RunSearch();
    }

    private void CheckFilterDrive()
    {
        // Forgets a removed drive rather than filtering to nothing.
        if (FilterDrive is not ("any" or "plugged") && !Drives.Any(d => d.Id.ToString() == FilterDrive))
        {
            FilterDrive = "any";
            return;
        }
        Raise(nameof(FilterDriveText));
    }

    /// <summary>
    /// The picked filters in the query's own language. Null is the common
    /// case: no clause, so the query stays exactly what it was. A date is
    /// resolved now, not when the query runs.
    /// </summary>
    public SearchFilters? ChosenFilters(DateTime? now = null)
    {
        if (!FiltersActive) return null;
        // "now" can be passed in so a date range can be built for a fixed moment.
        var filters = BuildFilters(_filterKind, _filterDrive, _filterDate, now ?? DateTime.Now);
        AddMediaFilters(filters);
        return filters;
    }

    /// <summary>The whole of the filter panel as a query's clauses, and
    /// nothing more. The menus are a second way of writing these; they
    /// are not a second way of searching.</summary>
    public static SearchFilters BuildFilters(string kind, string drive, string date, DateTime now)
    {
        var f = new SearchFilters();

        // "any" or an unknown kind adds no clause.
        switch (kind)
        {
            case "video": f.Kinds.Add(FileKind.Video); break;
            case "photo": f.Kinds.Add(FileKind.Image); break;
            case "audio": f.Kinds.Add(FileKind.Audio); break;
            case "doc": f.Kinds.Add(FileKind.Doc); break;
        }

        if (drive == "plugged") f.MountedOnly = true;
        else if (long.TryParse(drive, out long id)) f.DriveIds.Add(id);

        // "y" plus a year runs from local midnight on 1 January to the same moment a year later. A
        // bare number is that many days before now. "any" matches neither and adds nothing.
        if (date.StartsWith('y') && int.TryParse(date[1..], out int year))
        {
            f.ModifiedAfter = new DateTimeOffset(new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Local));
            f.ModifiedBefore = new DateTimeOffset(new DateTime(year + 1, 1, 1, 0, 0, 0, DateTimeKind.Local));
        }
        else if (int.TryParse(date, out int days))
        {
            f.ModifiedAfter = new DateTimeOffset(now.AddDays(-days));
        }

        return f;
    }

    // --- Drive page: list or grid -------------------------------------

    public string DriveLayout
    {
        get => _driveLayout;
        set { if (Set(ref _driveLayout, value)) { Catalog.SetSetting("drivePageLayout", value); Raise(nameof(ShowEntryGrid)); Raise(nameof(ShowEntryList)); } }
    }
    private string _driveLayout = "list";

    public bool ShowEntryGrid => _driveLayout == "grid";
    public bool ShowEntryList => !ShowEntryGrid;

    // --- Recycle Bin ---------------------------------------------------

    public string TrashText { get => _trashText; private set => Set(ref _trashText, value); }
    public string TrashTip { get => _trashTip; private set => Set(ref _trashTip, value); }
    private string _trashText = "", _trashTip = "";


    private void ShowTrash(Drive d)
    {
        // Empty unless the sweep has actually measured something.
        if (d.IsFolder || d.TrashBytes is not { } bytes) { TrashText = TrashTip = ""; return; }

        // TrashBytes null means never measured and hides the line. Zero means measured and empty.
        string ago = d.TrashChecked is { } checkedAt ? " Measured " + Fmt.Ago(checkedAt) + "." : "";
        TrashText = bytes == 0 ? "Recycle Bin on this drive: empty"
                               : "Recycle Bin on this drive: " + Fmt.Bytes(bytes);
        TrashTip  = bytes == 0
            ? "Nothing is waiting in this drive's Recycle Bin." + ago
            : "Files deleted from this drive but not emptied from the Recycle Bin. They still take up " +
              Fmt.Bytes(bytes) + ", and Normemex doesn't list them. To get the space back, plug the drive in and empty the Recycle Bin. Files deleted on a Mac are emptied from the Mac's Trash." + ago;
    }

    private void MeasureTrashIfDue(Drive d, bool force = false)
    {
        if (!d.IsMounted || d.IsFolder) return;

        // The sweep already measures on every reindex, so the walk is
        // for drives that have gone quiet since.
        if (!force && d.TrashChecked is { } checkedAt &&
            DateTime.UtcNow - checkedAt < TimeSpan.FromMinutes(10)) return;

        long id = d.Id;
        // Measured and re-read off the UI thread, then shown only if the same drive is still
        // selected.
        Task.Run(() => { Catalog.MeasureTrash(id); return Catalog.Drive(id); })
            .ContinueWith(t =>
            {
                if (t.IsFaulted || t.Result is not { } fresh ||
                    SelectedDrive?.Id != id) return;
                ShowTrash(fresh);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // --- Tags ----------------------------------------------------------

    public void SetTags(DriveItem d, bool on)
    {
        Catalog.UpdateDrive(d.Id, tagsEnabled: on);
        RefreshDrives();
        Scheduler.Poke();
    }

    // --- Smart search, Free -------------------------------------------

    public bool ShowsSmartSwitches => Catalog.Tier >= LicenseTier.Personal;

    // --- Find people -------------------------------------------------

    public FaceModels FaceModels { get; private set; } = null!;

    private FacesPass _facesPass = null!;
    private CancellationTokenSource? _facesDownload;

    public const string PeopleWhat =
        "Normemex finds the faces in your photos and video on every drive " +
        "and groups the same person together. Name someone once, then search " +
        "their name and get every photo and clip they are in, even when the " +
        "drive is in a drawer.";

    public const string PeoplePrivacy =
        "Find people runs only on your computer. Face data is never sent " +
        "anywhere, not to Harborlight Labs and not to anyone else. It is off " +
        "until you turn it on, and Settings › Find people › Delete all face " +
        "data removes it.";

    private void InitPeople()
    {
        FaceModels = new FaceModels(Catalog.Paths);
        FaceEngine.CropWriter = WriteJpeg;
        FaceEngine.PersonCheck = PersonCheck.IsAPerson;

        // Right after thumbnails.
        var i = Scheduler.Passes.FindIndex(p => p.Name == "thumbnails");
        Scheduler.Passes.Insert(i + 1, new MetaPass(Catalog));

        _facesPass = new FacesPass(Catalog, FaceModels, new WpfPixelLoader());
        Scheduler.Passes.Add(_facesPass);
        Scheduler.BatchDone += (pass, _) =>
        {
            if (pass == "meta") _ui.BeginInvoke(() => RefreshFacetsSoon());
            if (pass == "faces") _ui.BeginInvoke(() => PeopleChangedSoon());
        };
    }

    /// <summary>
    /// Starts here rather than in <see cref="InitPeople"/> because it runs
    /// queries on open and may start a download, and neither belongs in
    /// the constructor.
    /// </summary>
    private void StartPeople()
    {
        RefreshFacetsSoon();
        RefreshPeople();

        if (Catalog.FacesEnabled && !FaceModels.Installed && IsPro)
            _ = DownloadFaceModelsAsync();

        // The grouping in this catalog was made with a measure this version
        // no longer applies, or needs another look.
        if (Catalog.FacesNeedRegrouping || Catalog.FacesNeedRelook)
            Task.Run(() => Catalog.UpgradeFaceGroupsIfNeeded())
                .ContinueWith(t => { if (!t.IsFaulted) NotePeopleChanged(); },
                              TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Sorting a person waits until the faces have stopped coming in for a
    /// moment, and starts again if another one comes in. SortPerson is
    /// idempotent, so sorting several times costs nothing.
    /// </summary>
    private readonly Dictionary<long, CancellationTokenSource> _sorting = new();

    public void SortPersonSoon(long personId, bool wait = true)
    {
        // An editing pass from a page he has gone back to does not wait.
        if (_sorting.Remove(personId, out var previous)) previous.Cancel();
        // One pending token per person, so a new request for the same person restarts that
        // person's 700 ms wait without touching the others.
        var cts = _sorting[personId] = new CancellationTokenSource();

        var back = TaskScheduler.FromCurrentSynchronizationContext();
        Task.Run(async () =>
        {
            // Cancelling a wait makes Task.Delay throw, which ends the task as cancelled. The
            // continuation below therefore does nothing for the superseded request.
            if (wait) await Task.Delay(700, cts.Token);
            // This covers wait == false and a cancel that lands after the delay has finished.
            // Either way, an overtaken request does not sort.
            if (cts.IsCancellationRequested) return false;
            Catalog.SortPerson(personId);
            return true;
        }).ContinueWith(t =>
        {
            // Only a sort that actually ran announces a change.
            if (t.Status == TaskStatus.RanToCompletion && t.Result) NotePeopleChanged();
        }, back);
    }

    public void StopFacesDownload() => _facesDownload?.Cancel();

    /// <summary>
    /// The "x of y · a second left" line both settings say while the two
    /// recognition models come down: bytes, the rate that has actually held,
    /// and a distance. Static so Settings' paused line, which reads the saved
    /// detail, prints the same words.
    /// </summary>
    internal static string DownloadWords(FaceModels.DownloadDetail d)
    {
        string line = $"{Fmt.Bytes(d.Done)} of {Fmt.Bytes(d.Total)}";
        // A rate of one byte a second or less is left out rather than printed as a near-zero
        // speed.
        if (d.PerSecond > 1) line += $" · {Fmt.Bytes((long)d.PerSecond)} a second";
        if (d.SecondsLeft is { } left)
        {
            // Worked values: 30 s gives "less than a minute left". 55 s gives minutes = 1, "about
            // 1 minute left". 600 s gives "about 10 minutes left". 7200 s gives minutes = 120,
            // which is 90 or more, so hours = 2, "about 2 hours left".
            int minutes = (int)Math.Ceiling(left / 60);
            line += " · " + (left < 50 ? "less than a minute left"
                : minutes >= 90 ? $"about {Math.Round(left / 3600):N0} hours left"
                : $"about {minutes} {(minutes == 1 ? "minute" : "minutes")} left");
        }
        return line;
    }

    /// <summary>Raw RGB in, JPEG on disk.</summary>
    private static void WriteJpeg(string path, byte[] rgb, int w, int h)
    {
        // Rgb24 needs a stride of 3 bytes per pixel, and rgb must hold at least w × h × 3 bytes.
        var src = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Rgb24,
                                      null, rgb, w * 3);
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 82 };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
        using var f = File.Create(path);
        enc.Save(f);
    }

    public MediaFacets Facets { get => _facets; private set { _facets = value; Raise(nameof(Facets)); Raise(nameof(ShowCameraFilter)); Raise(nameof(ShowFormatFilter)); } }
    private MediaFacets _facets = MediaFacets.None;
    private bool _readingFacets;

    /// <summary>
    /// At most one read every 20 seconds unless forced. The first call
    /// always reads.
    /// </summary>
    private DateTime _nextFacets = DateTime.MinValue;

    public void RefreshFacetsSoon(bool force = false)
    {
        // A read in flight is never doubled, even when forced. The 20 s gap counts from when a
        // read finished.
        if (_readingFacets || (!force && DateTime.UtcNow < _nextFacets)) return;
        _readingFacets = true;
        Task.Run(() => Catalog.Facets()).ContinueWith(t =>
        {
            _readingFacets = false;
            _nextFacets = DateTime.UtcNow.AddSeconds(20);
            if (t.IsFaulted) return;
            Facets = t.Result;
            // Camera and format words come from the facets, so the searcher's vocabulary is
            // rebuilt with them.
            Searcher.ResetVocabulary();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public bool ShowCameraFilter => _facets.Cameras.Count > 0;
    public bool ShowFormatFilter => _facets.HasFormats;

    // --- Filters, Pro ---------------------------------------------------

    public bool ShowPersonFilter => IsPro && _people.Count > 0;

    /// <summary>Free sees one PRO pill; the filters it cannot use are
    /// not its business.</summary>
    public bool NotPro => !IsPro;

    public string? FilterCamera { get => _filterCamera; set { _filterCamera = value; MediaFilterChanged(); } }
    public string? FilterResolution { get => _filterResolution; set { _filterResolution = value; MediaFilterChanged(); } }
    public int? FilterRate { get => _filterRate; set { _filterRate = value; MediaFilterChanged(); } }
    public string? FilterCodec { get => _filterCodec; set { _filterCodec = value; MediaFilterChanged(); } }
    public long? FilterPerson { get => _filterPerson; set { _filterPerson = value; MediaFilterChanged(); } }

    private string? _filterCamera, _filterResolution, _filterCodec;
    private int? _filterRate;
    private long? _filterPerson;

    public bool MediaFiltersActive => _filterCamera is not null || _filterResolution is not null
        || _filterRate is not null || _filterCodec is not null || _filterPerson is not null;

    public string FilterCameraText => IsPro ? _filterCamera ?? "Any camera" : "Camera";
    public string FilterFormatText
    {
        get
        {
            if (!IsPro) return "Format";
            // The rate is shown with a "p" suffix. Unset parts are left out, for example a rate of
            // 25 alone reads "25p".
            var parts = new[] { _filterResolution, _filterRate is { } r ? r + "p" : null, _filterCodec }
                        .Where(p => p is not null).ToList();
            return parts.Count == 0 ? "Any format" : string.Join(" · ", parts);
        }
    }
    public string FilterPersonText => _people.FirstOrDefault(p => p.Id == _filterPerson)?.Name ?? "Anyone";

    private void MediaFilterChanged()
    {
        Raise(nameof(FilterCameraText));
        Raise(nameof(FilterFormatText));
        Raise(nameof(FilterPersonText));
        FiltersChanged();
    }

    private void ClearMediaFilters()
    {
        _filterCamera = _filterResolution = _filterCodec = null;
        _filterRate = null; _filterPerson = null;
        Raise(nameof(FilterCameraText));
        Raise(nameof(FilterFormatText));
        Raise(nameof(FilterPersonText));
    }

    private void AddMediaFilters(SearchFilters f)
    {
        if (_filterCamera is not null) f.Media.Add(new(MediaWhat.Camera, _filterCamera));
        if (_filterResolution is not null) f.Media.Add(new(MediaWhat.Resolution, _filterResolution));
        if (_filterRate is { } r) f.Media.Add(new(MediaWhat.Rate, Fps: r));
        if (_filterCodec is not null) f.Media.Add(new(MediaWhat.Codec, _filterCodec));
        if (_filterPerson is { } id) f.PersonIds.Add(id);
    }

    /// <summary>
    /// What to say instead of "no results" when a searchword names
    /// something Free cannot have, or "" when there is nothing to say.
    /// </summary>
    public string ProHint(string query)
    {
        if (IsPro) return "";
        var words = Searcher.CameraAndFormatWords(query);
        if (words.Count == 0) return "";
        // Said after the no-names sentence rather than instead of it: it
        // is a true statement about the same search.
        return string.Join(", ", words.Select(w => $"“{w}”")) + " " +
               (words.Count == 1 ? "is a camera or format word" : "are camera or format words") +
               ". With Pro, Normemex finds every clip and photo shot that way, on every drive, plugged in or not.";
    }

    private List<Person> _people = new();

    public IReadOnlyList<Person> NamedPeople => _people;
    /// <summary>
    /// Free shows "PRO". Pro shows the count, or nothing when no one is named.
    /// </summary>
    public string PeopleCountText => IsPro && _people.Count > 0 ? _people.Count.ToString("N0") : IsPro ? "" : "PRO";

    public event Action? PeopleChanged;

    public void RefreshPeople()
    {
        // Only named people are listed. Unnamed groups stay out of the filter.
        Task.Run(() => Catalog.People().Where(p => p.Name.Length > 0).ToList())
            .ContinueWith(t =>
            {
                if (t.IsFaulted) return;
                _people = t.Result;
                // Forgets a deleted person, as the drive filter forgets a
                // removed drive, rather than filtering to nothing.
                if (_filterPerson is { } id && _people.All(p => p.Id != id)) _filterPerson = null;
                Raise(nameof(NamedPeople));
                Raise(nameof(PeopleCountText));
                Raise(nameof(ShowPersonFilter));
                Raise(nameof(FilterPersonText));
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void PeopleChangedSoon()
    {
        // The counts are allowed a few seconds to be behind while a drive
        // is being indexed.
        if ((DateTime.UtcNow - _lastPeopleNote) < TimeSpan.FromSeconds(4)) return;
        // A note inside the 4 s window is dropped rather than deferred. The next faces batch or an
        // explicit NotePeopleChanged catches up.
        NotePeopleChanged();
    }
    private string _modelStatus = "";
    private string _facesStatus = "";

    private DateTime _lastPeopleNote = DateTime.MinValue;

    /// <summary>
    /// Explicit notes also reset the throttle, so a batch right after an edit does not reload
    /// twice.
    /// </summary>
    public void NotePeopleChanged() { _lastPeopleNote = DateTime.UtcNow; RefreshPeople(); PeopleChanged?.Invoke(); }

    /// <summary>Settings' switch.</summary>
    public bool FacesEnabled => Catalog.FacesEnabled;
    public bool DownloadingFaces { get; private set; }

    /// <summary>
    /// Shown while the two models download: the bottom line and the switch's
    /// caption both say it.
    /// </summary>
    public string FacesStatus { get => _facesStatus; private set { Set(ref _facesStatus, value); RaiseStatus(); } }

    public bool ShowsPeopleSwitch => IsPro && Catalog.FacesEnabled;

    /// <summary>
    /// Turns Find people on or off. The models are downloaded first if they
    /// are missing, and the pass does not start until they are in. Free
    /// cannot turn it on.
    /// </summary>
    public void SetFacesEnabled(bool on)
    {
        // Turning off is always allowed. Only turning on needs Pro.
        if (on && !IsPro) return;
        Catalog.FacesEnabled = on;
        Raise(nameof(FacesEnabled));
        Raise(nameof(ShowsPeopleSwitch));
        if (!on) return;
        // With the models missing, the pass waits for the download, and the notice comes from
        // there instead.
        if (!FaceModels.Installed) { _ = DownloadFaceModelsAsync(); return; }
        Scheduler.Poke();
        // Said once, when it becomes true.
        Notify?.Invoke("Find people is on", "Plug in a drive with photos or video to start.");
    }

    /// <summary>
    /// Downloads the face models. Progress goes to the bottom line and the
    /// switch's caption. Cancellable: what came down is kept and resumed
    /// the next time.
    /// </summary>
    public async Task DownloadFaceModelsAsync()
    {
        if (DownloadingFaces || FaceModels.Installed) return;
        DownloadingFaces = true; Raise(nameof(DownloadingFaces));
        FacesStatus = "Downloading the face models… 0%";
        _facesDownload = new CancellationTokenSource();
        try
        {
            // Once the detailed bytes line is showing, the bare percentage does not overwrite it.
            // The DownloadingFaces check makes any report handled after the download has ended
            // leave the final status alone.
            var pct = new Progress<double>(p =>
            {
                // Once the bytes line is showing, the percentage does not
                // overwrite it.
                if (DownloadingFaces && !FacesStatus.Contains(" of "))
                    FacesStatus = $"Downloading the face models… {(int)(p * 100)}%";
            });
            // Both reporters are Progress<T> objects created on the UI thread, so their callbacks
            // run there and may set FacesStatus directly.
            var detail = new Progress<FaceModels.DownloadDetail>(p =>
            { if (DownloadingFaces) FacesStatus = "Downloading the face models: " + DownloadWords(p); });
            await FaceModels.DownloadAsync(pct, _facesDownload.Token, detail);
            FacesStatus = "";
            Notify?.Invoke("Find people is on", "Plug in a drive with photos or video to start.");
            Scheduler.Poke();
        }
        catch (OperationCanceledException)
        {
            // Whatever came down is kept; turning the switch back on is what
            // asks for the rest.
            FacesStatus = "Download stopped. Turn Find people on again and it carries on from where it stopped.";
            // Reopening Settings must not read back that this is still
            // wanted.
            Catalog.FacesEnabled = false;
            // The property is raised, so the switch in an open Settings window flips back too.
            Raise(nameof(FacesEnabled));
            Raise(nameof(ShowsPeopleSwitch));
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // The half-done file is kept, so pressing again resumes.
            FacesStatus = "Couldn't download the face models: " + e.Message + " What came down so far is kept: try again and it carries on.";
        }
        finally { DownloadingFaces = false; Raise(nameof(DownloadingFaces)); }
    }

    /// <summary>Everything Find people put somewhere, and the switch off.</summary>
    public void DeleteAllFaceData()
    {
        Catalog.FacesEnabled = false;
        _facesPass.Unload();
        Catalog.DeleteAllFaceData();
        FaceModels.Remove();
        FacesStatus = "";
        _filterPerson = null;
        Raise(nameof(FacesEnabled));
        Raise(nameof(ShowsPeopleSwitch));
        NotePeopleChanged();
    }

    /// <summary>What, if anything, went wrong the last time the pass ran.</summary>
    public string? FacesProblem => _facesPass.Problem;

    /// <summary>
    /// Asks for one folder to be looked in before anything else on Find
    /// people.
    ///
    /// Null on success; otherwise the sentence to show. The folder must be
    /// on a drive already added to Normemex, because that is what gives
    /// it somewhere in the catalog to write the request down: an arbitrary
    /// path has no drive record and nothing would ever look at it.
    /// </summary>
    public string? LookForPeopleFirst(string folderPath)
    {
        string path;
        // GetFullPath resolves relative parts, so two spellings of the same folder match the same
        // drive.
        try { path = Path.GetFullPath(folderPath); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return "Normemex can't read that folder's name."; }

        // A trailing separator so M:\Photos does not count as inside a
        // drive mounted at M:\Photo.
        string inside = path.EndsWith(Path.DirectorySeparatorChar) ? path
                      : path + Path.DirectorySeparatorChar;

        // The longest mount that is actually the start of the folder, so a
        // drive mounted inside another one is answered by itself.
        Drive? home = null;
        int at = 0;
        foreach (var d in Catalog.Drives())
        {
            // Drives without a mount root are skipped, and so are folder drives with an empty
            // root. Both roots and the folder are compared with a trailing separator,
            // case-insensitively.
            if (d.MountRoot is not { Length: > 0 } root) continue;
            string r = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            // The longest matching root wins. With drives at M:\ and M:\Photos\, the folder
            // M:\Photos\Trips belongs to the second one.
            if (inside.StartsWith(r, StringComparison.OrdinalIgnoreCase) && r.Length > at)
            { home = d; at = r.Length; }
        }
        if (home is null)
            return "That folder isn't on a drive in Normemex. Add the drive first (plug it in and choose Add Drive), then pick the folder again.";

        // The catalog's form of the path is relative and '/'-separated. M:\Photos\Trips on a drive
        // rooted at M:\ becomes "Photos/Trips", and the root itself becomes "".
        string within = inside[at..].TrimEnd(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        Catalog.SetFacesFirst(home.Id, within);
        Diagnostics.Shared.Note($"faces: asked to look first in {home.Name}/{within}");
        RefreshDrives();
        Scheduler.Poke();
        NotePeopleChanged();
        return null;
    }

    public void StopLookingFirst()
    {
        Catalog.ClearFacesFirst();
        NotePeopleChanged();
    }

    /// <summary>Find people for one drive.</summary>
    public void SetFaces(DriveItem d, bool on)
    {
        Catalog.SetFacesEnabled(on, d.Id);
        RefreshDrives();                 // the drives window's switches
        if (on) Scheduler.Poke();
    }

    /// <summary>
    /// An assembly with no version falls back to three parts, which ToString(3) needs.
    /// </summary>
    public static Version AppVersion => typeof(App).Assembly.GetName().Version ?? new(0, 0, 0);

    /// <summary>“1.2.0”, with the channel it was built for when that is not a release.</summary>
    public static string VersionText => AppVersion.ToString(3) + (Catalog.IsTestBuild ? " (test build)" : "");

    // --- Speech, Pro -------------------------------------------------

    public SpeechModel SpeechModel { get; private set; } = null!;
    public WhisperEngine Whisper { get; private set; } = null!;

    private string _speechStatus = "";

    private LicenseTier _lastTier;

    private void InitPro()
    {
        // Before anything below can fail, so the report has it.
        Diagnostics.Shared.Folder = Catalog.Paths.Root;
        Diagnostics.Shared.Note("started · Normemex " + VersionText + " · " + Environment.OSVersion.VersionString);
        SpeechModel = new SpeechModel(Catalog.Paths);
        Whisper = new WhisperEngine(SpeechModel);
        // At this point index 1 is straight after ThumbnailPass. MetaPass later goes in front of
        // it.
        Scheduler.Passes.Insert(1, new HashPass(Catalog));
        Scheduler.Passes.Add(new SpeechPass(Catalog, Whisper));
        _lastTier = Catalog.Tier;
    }

    private DispatcherTimer? _minute;
    private void StartPro()
    {
        StartPeople();
        // This constructor overload starts the timer, so no Start call follows. Fifty-five seconds
        // keeps the "every minute" work from sliding past a minute.
        _minute = new DispatcherTimer(TimeSpan.FromSeconds(55),
                                      DispatcherPriority.Background, (_, _) => EveryMinute(), _ui);

        _ = VerifyLicenseAsync();

        if (SpeechEnabled && !SpeechModel.Installed && Catalog.Tier >= LicenseTier.Pro)
            _ = DownloadSpeechModelAsync();

        if (AutoCheckUpdates)
            _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, () => _ = CheckForUpdatesAsync(false));
    }

    private DateTime _lastLicenseCheck = DateTime.MinValue;
    private DateTime _lastUpdateCheck = DateTime.MinValue;

    private void EveryMinute()
    {
        // Clocks that have run back are noticed within a minute, not at
        // the next launch.
        Catalog.NoteLicenseClock();

        // Six hours while all is well; infrequent enough not to be felt
        // over a metered connection, frequent enough that a refund or a
        // revocation is felt the same day. A hold is re-asked every
        // minute until the server answers.
        var every = LicenseHold is null ? TimeSpan.FromHours(6) : TimeSpan.FromSeconds(55);
        // Between server checks, the tier is still re-read every tick, because the stored lease
        // can change what Catalog.Tier reports without a check.
        if (Catalog.StoredLicense() is not null &&
            DateTime.UtcNow - _lastLicenseCheck >= every)
            _ = VerifyLicenseAsync();
        else TierMayHaveChanged();

        // Daily.
        if (AutoCheckUpdates && DateTime.UtcNow - _lastUpdateCheck >= TimeSpan.FromHours(24))
            _ = CheckForUpdatesAsync(false);
    }

    public License? StoredLicense => Catalog.StoredLicense();

    /// <summary>
    /// Why the Pro features are off despite a saved key, in a sentence a
    /// person can act on; null while they are on.
    /// </summary>
    public string? LicenseHold { get; private set; }

    public bool CheckingLicense { get; private set; }

    public event Action? LicenseChanged;

    public string LicenseSummary
    {
        get
        {
            var license = StoredLicense;
            if (license is null)
                return "Free: " + License.FreeDriveLimit + " drives, name search and thumbnails. " +
                       "Personal unlocks unlimited drives, text inside documents, OCR, AI tags, visual search and indexing progress. " +
                       "Pro adds duplicates, speech transcripts, in and out marks, export to Resolve and Premiere, search by camera and format, and Find people.";

            string who = $"{(license.Tier == LicenseTier.Pro ? "Pro" : "Personal")} license for {license.Email}. " +
                         $"Updates until {license.UpdatesUntil.ToLocalTime():MMM d, yyyy}.";

            if (CheckingLicense && LicenseHold is not null) return who + " Checking your license…";
            if (LicenseHold is { } why) return who + "\n" + why + " Until the check goes through, Normemex runs as the free version. Your catalog is untouched.";
            return who + " Active on this PC.";
        }
    }

    public async Task<string?> ActivateLicenseAsync(string key)
    {
        try { Catalog.StoreLicense(key); }
        catch (LicenseKeyException e) { return e.Message; }

        // Checked in, with the reason when the token does not give the
        // features rather than the generic refusal.
        await VerifyLicenseAsync(announce: true);
        return LicenseHold;
    }

    public void RemoveLicense()
    {
        Catalog.RemoveLicense();
        LicenseHold = null;
        TierMayHaveChanged();
        LicenseChanged?.Invoke();
    }

    /// <summary>
    /// Asks the server again and shows what it says, instead of waiting for
    /// the six-hour pass to notice a paid upgrade.
    /// </summary>
    public async Task VerifyLicenseAsync(bool announce = false)
    {
        var license = Catalog.StoredLicense();
        if (license is null) { LicenseHold = null; return; }
        if (CheckingLicense) return;

        CheckingLicense = true;
        // Stamped before the request, so a failed or slow check still waits the full interval
        // before EveryMinute tries again.
        _lastLicenseCheck = DateTime.UtcNow;
        // What the stored lease already says, before the server answers.
        var before = Catalog.LicenseStanding();
        // The stored lease is shown at once, and the server's answer replaces it afterwards.
        LicenseHold = before is { Good: false } ? before.Hold : null;
        LicenseChanged?.Invoke();

        try
        {
            // The thank-you notice fires only when a hold turns into good, or when activation
            // asked for it, never on a routine six-hourly check.
            bool wasGood = LicenseHold is null;
            // Task.Run takes the async lambda and unwraps it, so the whole check, including any
            // synchronous start, runs off the UI thread.
            var result = await Task.Run(() => Catalog.CheckLicenseAsync(AppVersion.ToString(3)));
            LicenseHold = result is { Good: false } ? result.Hold : null;

            if (result is { Good: true } && (announce || !wasGood))
                Notify?.Invoke(
                    $"{(license.Tier == LicenseTier.Pro ? "Pro" : "Personal")} license activated",
                    "Thanks for buying Normemex.");
        }
        finally { CheckingLicense = false; TierMayHaveChanged(); LicenseChanged?.Invoke(); }
    }

    /// <summary>
    /// The tier moves only between checks and when the app opens, so the
    /// pages reload only when it has actually changed.
    /// </summary>
    public void TierMayHaveChanged()
    {
        // _lastTier starts from InitPro, so the first call after launch reports a change only if
        // the tier really moved.
        var now = Catalog.Tier;
        if (now == _lastTier) return;
        Diagnostics.Shared.Note($"plan: {_lastTier} → {now}");
        _lastTier = now;
        Raise(nameof(Tier)); Raise(nameof(IsPro)); Raise(nameof(NotPro));
        Raise(nameof(ShowPersonFilter)); Raise(nameof(FilterCameraText)); Raise(nameof(FilterFormatText));
        Raise(nameof(PeopleCountText)); Raise(nameof(ShowsPeopleSwitch));
        // Each tier-gated download is started here as well as at startup, so an upgrade
        // mid-session fetches what the new tier uses. Each download method ignores a second call
        // while one is running or its model is installed.
        if (now >= LicenseTier.Pro && Catalog.FacesEnabled && !FaceModels.Installed)
            _ = DownloadFaceModelsAsync();
        // Smart search is Personal's, and on Pro too.
        if (now >= LicenseTier.Personal && !Smart.Store.Installed
            && Catalog.Setting("modelsDeclined") != "1")
            _ = DownloadModelsAsync();
        if (now >= LicenseTier.Pro && SpeechEnabled && !SpeechModel.Installed)
            _ = DownloadSpeechModelAsync();
        Scheduler.Poke();
        LoadFolder();
        RaiseStatus();
        RefreshMarksSoon();
    }

    public LicenseTier Tier => Catalog.Tier;
    public bool IsPro => Catalog.Tier >= LicenseTier.Pro;

    public bool SpeechEnabled => Catalog.Setting("speechEnabled") == "1";
    public bool DownloadingSpeech { get; private set; }

    public string SpeechStatus { get => _speechStatus; private set { Set(ref _speechStatus, value); RaiseStatus(); } }

    public void SetSpeechEnabled(bool on)
    {
        // Turning on with the model present requeues files that finished while speech was off.
        // Without the model, the download does the requeue when it finishes.
        Catalog.SetSetting("speechEnabled", on ? "1" : "0");
        Raise(nameof(SpeechEnabled));
        if (!on) return;
        if (!SpeechModel.Installed) { _ = DownloadSpeechModelAsync(); return; }
        Catalog.RequeueSpeech();       // everything that finished without it
        Scheduler.Poke();
        Notify?.Invoke("Speech transcripts on", "Plug in a drive with video or audio to start.");
    }

    public async Task DownloadSpeechModelAsync()
    {
        if (DownloadingSpeech || SpeechModel.Installed) return;
        DownloadingSpeech = true;
        Raise(nameof(DownloadingSpeech));
        SpeechStatus = "Downloading the speech model… 0%";
        try
        {
            var progress = new Progress<double>(p => SpeechStatus = $"Downloading the speech model… {(int)(p * 100)}%");
            await SpeechModel.DownloadAsync(progress);
            SpeechStatus = "";
            // The requeue runs off the UI thread, after the model is in place.
            await Task.Run(() => Catalog.RequeueSpeech());
            Notify?.Invoke("Speech transcripts on", "Plug in a drive with video or audio to start.");
            Scheduler.Poke();
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            SpeechStatus = "Couldn't download the speech model: " + e.Message;
        }
        finally { DownloadingSpeech = false; Raise(nameof(DownloadingSpeech)); }
    }

    public void RemoveSpeechModel()
    {
        Catalog.SetSetting("speechEnabled", "0");
        Whisper.Dispose();
        SpeechModel.Remove();
        SpeechStatus = "";
        Raise(nameof(SpeechEnabled));
    }

    // --- Selects (Pro) -------------------------------------------------

    public event Action? SelectsChanged;

    /// <summary>
    /// Null when it was saved, otherwise the sentence to show instead.
    /// </summary>
    public string? AddSelect(EntryItem e, double tIn, double tOut, string note, SelectMedia media)
    {
        // The catalog rejects a bad range with an ArgumentException, and its message is what the
        // person sees.
        try { Catalog.AddSelect(e.File.Id, tIn, tOut, note, media); }
        catch (ArgumentException ex) { return ex.Message; }
        SelectsChanged?.Invoke();
        return null;
    }

    public void SelectsWereChanged() => SelectsChanged?.Invoke();

    // --- Updates ---------------------------------------------------------

    public bool AutoCheckUpdates
    {
        // Unset means on. Only an explicit "0" turns automatic checks off.
        get => Catalog.Setting("updatesAutoCheck") != "0";
        set => Catalog.SetSetting("updatesAutoCheck", value ? "1" : "0");
    }

    public event Action<UpdateInfo, bool>? UpdateAvailable;  // offer, user-initiated
    public bool CheckingForUpdates { get; private set; }

    /// <summary>
    /// The feed override comes from an environment variable, and it is
    /// not inert: the update runs as administrator. It is honoured in
    /// test builds only. On a release build this is always the address
    /// the release shipped with.
    /// </summary>
    private static string? FeedOverride => Catalog.IsTestBuild
        && Environment.GetEnvironmentVariable("NORMEMEX_UPDATE_FEED") is { Length: > 0 } o
        && Updater.IsTrustedUrl(o)
        ? o : null;

    public async Task<string?> CheckForUpdatesAsync(bool userAsked)
    {
        if (CheckingForUpdates) return "Already checking…";
        CheckingForUpdates = true;
        // Stamped before the request, so a failing feed is retried a day later, not every minute.
        _lastUpdateCheck = DateTime.UtcNow;
        try
        {
            var found = await Updater.CheckAsync(AppVersion, FeedOverride);
            // "u" is the universal sortable format, so the stored time reads back the same
            // whatever the culture.
            Catalog.SetSetting("updatesLastCheck", DateTime.UtcNow.ToString("u"));

            if (found is null) return "Normemex " + AppVersion.ToString(3) + " is the newest version.";
            // Only automatic checks respect a skipped version. Asking by hand always offers it.
            // The empty string tells an automatic caller there is nothing to show.
            if (!userAsked && Catalog.Setting("updatesSkippedVersion") == found.Version.ToString(3)) return "";

            UpdateAvailable?.Invoke(found, userAsked);
            return $"Normemex {found.Version.ToString(3)} is available.";
        }
        finally { CheckingForUpdates = false; }
    }

    // --- Support ----------------------------------------------------------

    /// <summary>
    /// Writes a plain-text report to the Desktop instead of sending
    /// anything. Returns the path.
    /// </summary>
    public string? SaveDiagnosticReport()
    {
        var license = StoredLicense;
        string plan = license is null ? "no key"
                      : license.TierName + " key, " + (LicenseHold is { } why ? "on hold: " + why : "active");
        string report = Diagnostics.Report(Catalog, Scheduler, VersionText, plan);

        string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The Desktop folder can be missing, for example for a service account. The temp folder is
        // the fallback.
        if (!Directory.Exists(dir)) dir = Path.GetTempPath();

        string file = Path.Combine(dir, $"Normemex-Diagnostics-{DateTime.Now:yyyy-MM-dd-HHmm}.txt");
        File.WriteAllText(file, report);
        return file;
    }

    public static void OpenUrl(string url)
    {
        // On .NET Core, UseShellExecute defaults to false, and a URL is then not a program that
        // can be started. Setting it true hands the URL to the shell's default handler. Failures
        // are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    // --- Status line, tag chips, markers ---------------------------------

    private int _selectCount;

    /// <summary>How many marked ranges the library holds.</summary>
    public int SelectCount { get => _selectCount; private set { if (Set(ref _selectCount, value)) Raise(nameof(SelectCountText)); } }

    /// <summary>The count, or "" for none.</summary>
    public string SelectCountText => _selectCount <= 0 ? "" : _selectCount.ToString("N0");

    public void RefreshSelectCount()
    {
        // A failed count leaves the previous value.
        Task.Run(() => Catalog.Selects().Count).ContinueWith(t =>
        { if (!t.IsFaulted) SelectCount = t.Result; }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Chips under every drive name, refreshed no more often than
    /// the reads behind them allow.</summary>
    public void RefreshMarksSoon()
    {
        // Refresh state machine. While a read is running, the request is only remembered and
        // replayed when that read ends. Once the back-off has passed, the read runs now. If the
        // timer is already armed, nothing more is needed. Otherwise the timer is armed for exactly
        // the time left. The lazily created timer is not started by this constructor.
        if (_marksTimer is null) _marksTimer = new(DispatcherPriority.Background, _ui);
        if (_marksRunning) { _marksAgain = true; return; }
        var wait = _nextMarks - DateTime.UtcNow;
        if (wait <= TimeSpan.Zero) { RefreshMarks(); return; }
        if (_marksTimer.IsEnabled) return;
        _marksTimer.Interval = wait;
        // Removing before adding keeps MarksTick subscribed once, however many times the timer is
        // re-armed.
        _marksTimer.Tick -= MarksTick;
        _marksTimer.Tick += MarksTick;
        _marksTimer.Start();
    }
    private DispatcherTimer? _marksTimer;
    private DateTime _nextMarks = DateTime.MinValue;
    private void MarksTick(object? sender, EventArgs e) { _marksTimer!.Stop(); RefreshMarks(); }

    private bool _marksRunning, _marksAgain;

    private void RefreshMarks()
    {
        _marksRunning = true;
        _marksAgain = false;
        var tier = Catalog.Tier;
        bool smart = Smart.Store.Installed;
        bool ocr = Ocr.Available;
        bool speech = tier >= LicenseTier.Pro && SpeechEnabled && SpeechModel.Installed;
        bool paused = Scheduler.UserPaused;
        // Tier, switches and drive ids are read here on the UI thread. The background read then
        // works from a fixed snapshot instead of properties that can change under it.
        var ids = Drives.Select(d => d.Id).ToList();

        // Started on the UI thread before Task.Run, so the measured time includes the wait for a
        // pool thread. For example, 400 ms of reads gives a wait of 8 s, while 100 ms gives the 5
        // s floor.
        var took = Stopwatch.StartNew();
        Task.Run(() =>
        {
            var marks = new Dictionary<long, (string Mark, double Fraction, string Tip)>();
            int selects = Catalog.Selects().Count;
            // Free gets no chips but still gets the select count. The empty dictionary makes every
            // ApplyMark blank the chip.
            if (tier < LicenseTier.Personal) return (marks, selects);
            foreach (var id in ids)
            {
                if (Catalog.Drive(id) is not { } d) continue;
                var stats = Catalog.Stats(id);
                var sp = speech ? Catalog.SpeechProgress(id) : (0, 0);
                marks[id] = MarkFor(d, stats, sp, smart, ocr, paused);
            }
            return (marks, selects);
        }).ContinueWith(t =>
        {
            // Cleared even when the read faulted, so one failed read does not block every later
            // refresh. The back-off still applies.
            _marksRunning = false;
            // A dozen aggregate reads over every file this catalog has. When
            // the library is large that costs seconds, so the wait is five
            // seconds or twenty times the time the reads took, whichever is
            // larger.
            _nextMarks = DateTime.UtcNow + TimeSpan.FromTicks(
                Math.Max(TimeSpan.FromSeconds(5).Ticks, took.Elapsed.Ticks * 20));
            // The computation is the pure bit; everything below is the UI
            // wearing it.
            if (!t.IsFaulted)
            {
                var (marks, selects) = t.Result;
                SelectCount = selects;
                _marks.Clear();
                foreach (var (id, m) in marks) _marks[id] = m;
                foreach (var d in Drives) ApplyMark(d);
            }
            if (_marksAgain) RefreshMarksSoon();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }


    private readonly Dictionary<long, (string Mark, double Fraction, string Tip)> _marks = new();

    private void ApplyMark(DriveItem item)
    {
        // A drive the last read did not cover, such as one added since, gets a blank chip rather
        // than a stale one.
        var (mark, fraction, tip) = _marks.GetValueOrDefault(item.Id, ("", 0, ""));
        item.SetMark(mark, fraction, tip);
    }

    /// <summary>
    /// What the chip should say, from the same aggregates the rest of the
    /// window reads. Separate from the query so the rule can be tested
    /// rather than only seen on a screen.
    /// </summary>
    internal static (string Mark, double Fraction, string Tip) MarkFor(
        Drive d, DriveStats s, (int Total, int Left) speech,
        bool smart, bool ocr, bool paused)
    {
        // An empty drive has no chip at all, so nothing here divides by zero.
        if (s.Files == 0) return ("", 0, "");

        // One number for the whole drive, counting the files in every
        // pass that applies to them. The pass a drive has switched off is
        // not work it is waiting for; the AI pass does not exist without
        // its model; speech counts only when it is on.
        long units = 0, waiting = 0;
        // The waiting count is capped at each pass's total, so an overcount in one pass cannot eat
        // into another pass's progress. For example, with 100 files, 10 thumbnails, 20 passes and
        // 30 OCR pending and smart search off, units is 300 and waiting is 60. That gives a
        // fraction of 0.8, shown as 80%.
        void Add(long total, long left) { units += total; waiting += Math.Min(left, total); }

        Add(s.Files, s.Pending.Thumbnails);
        Add(s.Files, s.Pending.Passes);
        if (ocr && d.OcrEnabled) Add(s.Files, s.Pending.Ocr);
        if (smart && d.TagsEnabled) Add(s.Files, s.Pending.Tags);
        if (smart) Add(s.ByKind.GetValueOrDefault(FileKind.Video), s.PendingScenes);
        if (speech.Total > 0) Add(speech.Total, speech.Left);

        // Floor means the chip reads 99% until the last item is done. Only waiting == 0 earns
        // "done" or "indexed".
        double fraction = units == 0 ? 1 : Math.Clamp(1.0 - (double)waiting / units, 0, 1);
        int pct = (int)Math.Floor(fraction * 100);

        // Nothing waiting wins over paused. A finished drive is never shown as paused.
        if (waiting == 0)
        {
            return d.IsMounted
                ? ("done", 1, "Everything that needs this drive is done. Safe to unplug.")
                : ("indexed", 1, "Fully read. Everything is searchable with the drive unplugged.");
        }
        if (paused || d.Paused) return ("paused", fraction, $"Paused at {pct}%.");
        if (!d.IsMounted) return ("partial", fraction, $"{pct}% done. The rest is read the next time it's plugged in.");
        return ("working", fraction, $"Working on it: {pct}% done.");
    }

    // --- Adding drives --------------------------------------------------

    public async Task<string?> AddFolderAsync(string path)
    {
        try
        {
            // Colours cycle through the theme's palette by drive count. With 5 colours, the
            // seventh drive, at count 6, takes colour 1.
            string color = Theme.DriveColors.Keys.ElementAt(Drives.Count % Theme.DriveColors.Count);
            Drive? added = await Task.Run(() => Manager.AddFolder(path, color));
            RefreshDrives();
            // A null result selects nothing, and the sidebar is still refreshed.
            if (added is not null)
            {
                var item = Drives.FirstOrDefault(d => d.Id == added.Id);
                if (item is not null) { SearchText = ""; SelectedDrive = item; }
            }
            return null;
        }
        catch (DriveLimitException)
        {
            return $"The free version of Normemex catalogs {License.FreeDriveLimit} drives. Personal and Pro catalog as many as you like.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "Normemex couldn't read that folder: " + e.Message;
        }
    }
}
