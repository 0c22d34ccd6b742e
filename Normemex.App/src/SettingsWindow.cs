using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;

namespace Normemex.App;

/// <summary>
/// Everything that is set once rather than used: the licence, background work, the downloads,
/// updates, support, and the drives left out of the catalog. One page, in sections.
/// </summary>
public sealed class SettingsWindow : Window
{
    readonly AppModel _m;
    readonly StackPanel _page = new() { Margin = new Thickness(24, 20, 24, 24) };
    readonly StackPanel _ignored = new();

    public SettingsWindow(AppModel m, string page)
    {
        _m = m;
        Ux.Dress(this, "Settings · Normemex", 640, 720);
        // The scroll viewer is what lets a section's label be brought into view when the window
        // opens at it.
        Content = new ScrollViewer { Content = _page };

        Section("General", page);
        Add(Switch("Pause background work", m, nameof(AppModel.Paused), m.SetPaused));
        Add(Switch("Pause while the computer runs on battery", m.Scheduler, nameof(m.Scheduler.PauseOnBattery), on =>
        {
            m.Scheduler.PauseOnBattery = on;
            // The scheduler takes the value at once, and the catalog stores it as "1" or "0".
            m.Catalog.SetSetting("pauseOnBattery", on ? "1" : "0");
        }));

        Section("License", page);
        var license = Ux.Text("", "Sub", 13, true);
        void ShowLicense() => license.Text = m.LicenseSummary;
        ShowLicense();
        m.LicenseChanged += ShowLicense;
        // The model outlives this window, so the handler is removed on close. Otherwise the model
        // would keep the window alive and keep writing to its text.
        Closed += (_, _) => m.LicenseChanged -= ShowLicense;
        Add(license);
        var key = new TextBox { Style = Ux.S("Field"), Margin = new Thickness(0, 8, 0, 0), ToolTip = "Paste your license key" };
        Add(key);
        var licenseSaid = Ux.Text("", "Sub", wrap: true);
        // When activation replies null, the message is left empty.
        Add(Ux.Row(
            Ux.Button("Activate", async () => licenseSaid.Text = await m.ActivateLicenseAsync(key.Text) ?? "", primary: true),
            Ux.Button("Remove License", m.RemoveLicense)));
        Add(licenseSaid);

        Section("Smart search", page);
        Add(Ux.Text("Tags pictures, finds files by what they're about and scans videos scene by scene. Personal and Pro.", "Sub", wrap: true));
        Add(Live(nameof(AppModel.ModelStatus)));
        var download = Ux.Button("Download Smart Search", () => _ = m.DownloadModelsAsync());
        // Read once when the window is built. Unlike the switches it is not bound, so it keeps
        // this state while the window stays open.
        download.IsEnabled = m.ShowsSmartSwitches && !m.Smart.Store.Installed;
        Add(Ux.Row(download));

        Section("Speech transcripts", page);
        var speech = Switch("Transcribe what's said in video and audio (Pro)", m, nameof(AppModel.SpeechEnabled), m.SetSpeechEnabled);
        // Follows the plan, so activating or removing a licence here takes effect at once.
        speech.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(AppModel.IsPro)) { Source = m });
        Add(speech);
        Add(Live(nameof(AppModel.SpeechStatus)));
        Add(Ux.Row(Ux.Button("Remove the Speech Model", m.RemoveSpeechModel)));

        Section("Find people", page);
        Add(Ux.Text(AppModel.PeoplePrivacy, "Sub", wrap: true));
        var faces = Switch("Find people in photos and video (Pro)", m, nameof(AppModel.FacesEnabled), m.SetFacesEnabled);
        faces.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(AppModel.IsPro)) { Source = m });
        Add(faces);
        Add(Live(nameof(AppModel.FacesStatus)));
        var facesSaid = Ux.Text(m.FacesProblem ?? "", "Sub", wrap: true);
        Add(facesSaid);
        Add(Ux.Row(
            Ux.Button("Stop the Download", m.StopFacesDownload),
            Ux.Button("Look in a Folder First…", () =>
            {
                var dialog = new OpenFolderDialog { Title = "Look for people in this folder first" };
                // ShowDialog returns a nullable bool, and only true counts. A cancelled dialog
                // leaves the message as it was, and a null reply from LookForPeopleFirst shows the
                // confirmation.
                if (dialog.ShowDialog(this) == true)
                    facesSaid.Text = m.LookForPeopleFirst(dialog.FolderName) ?? "Normemex looks in that folder first.";
            }),
            Ux.Button("Stop Looking First", m.StopLookingFirst),
            Ux.Button("Delete All Face Data…", () =>
            {
                // Only OK deletes. Cancel, or closing the box, does nothing.
                if (MessageBox.Show(this, "Delete every face, name and face model Normemex keeps? Your photos and videos aren't touched.",
                        "Find people", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    m.DeleteAllFaceData();
            })));

        Section("Updates", page);
        Add(Switch("Check for updates automatically", m, nameof(AppModel.AutoCheckUpdates), on => m.AutoCheckUpdates = on));
        var updateSaid = Ux.Text("Normemex " + AppModel.VersionText, "Sub", wrap: true);
        Add(updateSaid);
        Add(Ux.Row(Ux.Button("Check Now", async () => updateSaid.Text = await m.CheckForUpdatesAsync(true) ?? "")));

        Section("Support", page);
        Add(Ux.Text($"The report is a text file for {AppModel.SupportMail}. Nothing is sent by itself.", "Sub", wrap: true));
        // A null file means no report was saved, and nothing is revealed.
        Add(Ux.Row(Ux.Button("Save a Diagnostic Report", () => { if (m.SaveDiagnosticReport() is { } file) Ux.Reveal(file); })));

        Section("Removed and ignored drives", page);
        Add(Ux.Text("A drive added back is offered again the next time it's plugged in.", "Sub", wrap: true));
        Add(_ignored);
        ShowIgnored();
    }

    void Add(UIElement item) => _page.Children.Add(item);

    /// <summary>The section the window was asked to open at is scrolled into view.</summary>
    void Section(string title, string page)
    {
        // The first section gets no gap above it, and every later one gets 24.
        var label = new TextBlock
        {
            Text = title.ToUpperInvariant(), Style = Ux.S("SectionLabel"),
            Margin = new Thickness(0, _page.Children.Count == 0 ? 0 : 24, 0, 6),
        };
        Add(label);
        // The match is exact and uses the title as passed, before upper-casing. BringIntoView
        // waits for Loaded because the label has no layout position before then.
        if (title == page) Loaded += (_, _) => label.BringIntoView();
    }

    /// <summary>A text that follows one of the model's status properties.</summary>
    TextBlock Live(string property)
    {
        var text = Ux.Text("", "Sub", wrap: true);
        text.SetBinding(TextBlock.TextProperty, new Binding(property) { Source = _m, Mode = BindingMode.OneWay });
        return text;
    }

    /// <summary>Shows what the source says and hands the person's click to <paramref name="set"/>.</summary>
    static CheckBox Switch(string label, object source, string property, Action<bool> set)
    {
        var box = new CheckBox { Content = label, Margin = new Thickness(0, 4, 0, 4) };
        // OneWay means the box never writes the source itself. A click reaches the model only
        // through set, and the model's change comes back through the binding.
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(property) { Source = source, Mode = BindingMode.OneWay });
        // Click fires after the toggle, so IsChecked already holds the new state.
        box.Click += (_, _) => set(box.IsChecked == true);
        return box;
    }

    void ShowIgnored()
    {
        // The list is rebuilt from the catalog each time. After Add Back the row goes away, and
        // "None." shows once the list is empty.
        _ignored.Children.Clear();
        var all = _m.Catalog.IgnoredDrives();
        if (all.Count == 0) _ignored.Children.Add(Ux.Text("None.", "Sub"));
        foreach (var (key, name) in all)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Each button captures its own key from the loop.
            var back = Ux.Button("Add Back", () => { _m.Catalog.SetIgnored(key, false); ShowIgnored(); });
            DockPanel.SetDock(back, Dock.Right);
            row.Children.Add(back);
            // A drive without a stored name still gets a row, with this wording.
            row.Children.Add(Ux.Text(name ?? "A drive whose name Normemex didn't keep", wrap: true));
            _ignored.Children.Add(row);
        }
    }
}
