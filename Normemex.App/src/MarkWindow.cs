/*
 * Plays one catalog clip in a WPF MediaElement, lets the user mark an in and an out time on it,
 * and hands that range to the app model as a select. The constructor builds the layout, wires the
 * player, slider and key events, sets the player source, and probes the file on a background task
 * whose result replaces the first media description on the UI thread. The playhead flows through
 * _typed: Seek and SeekQuiet set it, the timer refreshes it from the player, and Position falls
 * back to it when the file can't play. The _updating flag lets code move the slider without the
 * slider's own handler seeking again. Add parses both time boxes and, on success, moves the in
 * point to the end of the range it just added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Normemex.Core;
using Normemex.Core.Ai;
using Path = System.IO.Path;

namespace Normemex.App;

/// Lets you mark an in and an out point on a clip and add that range to Selects.
/// The clip itself is never touched.<br/>
/// ## Keys<br/>
/// Space plays or pauses. I and O set in and out from wherever the playhead is. The arrow keys
/// step a second, shift-arrow five. Enter adds the range you've marked, Escape closes.
public sealed class MarkWindow : Window
{
    private readonly AppModel _m;
    private readonly EntryItem _e;
    private readonly string _path;
    /// <summary>
    /// Starts out built from catalog data alone and is replaced once the background probe succeeds;
    /// Add reads whichever is current.
    /// </summary>
    private SelectMedia _media;

    /// <summary>
    /// With Manual loaded behavior, nothing plays except through explicit Play and Pause calls;
    /// scrubbing lets a seek show the new frame while paused.
    /// </summary>
    private readonly MediaElement _player = new MediaElement
    {
        LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
        Stretch = Stretch.Uniform, ScrubbingEnabled = true
    };
    private readonly Slider _slider = new Slider { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, Margin = new Thickness(0, 10, 0, 6) };
    private readonly TextBlock _time = Ux.Text("0:00.0", "Sub", 13);
    private readonly TextBox _in = new TextBox { Style = Ux.S("Field"), Width = 86, Text = "0:00.0" };
    private readonly TextBox _out = new TextBox { Style = Ux.S("Field"), Width = 86, Text = "" };
    private readonly TextBox _note = new TextBox { Style = Ux.S("Field") };
    private readonly TextBlock _message = Ux.Text("", "Sub", null, true);
    /// <summary>
    /// Sits over the video and stays empty unless CantPlay fills it.
    /// </summary>
    private readonly TextBlock _cantPlay;

    private readonly DispatcherTimer _tick;
    private bool _playing;
    /// <summary>
    /// Set only when MediaOpened fires and cleared by CantPlay; while false, seeks never touch the
    /// player and Position reads _typed.
    /// </summary>
    private bool _canPlay;
    /// <summary>
    /// True while the slider thumb is held, so Tick doesn't pull the thumb back to the player's
    /// position mid-drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Raised around every slider change made by code, so the ValueChanged handler skips its seek.
    /// </summary>
    private bool _updating;
    private double _duration;
    // Where the playhead is taken to be when there's nothing to play.
    private double _typed;

    public MarkWindow(AppModel m, EntryItem e, string path)
    {
        _m = m;
        _e = e;
        _path = path;

        Ux.Dress(this, "Mark In and Out · " + e.Name, 1120, 700);
        MinWidth = 820;
        MinHeight = 520;
        // A null probe result here; the real probe runs at the end of the constructor and replaces
        // this.
        _media = SelectMedia.From(null, e.File, path);
        // Zero when the catalog has no duration; MediaOpened or the probe can fill it in later.
        _duration = e.File.Duration ?? 0;

        var grid = new Grid { Margin = new Thickness(20, 18, 20, 16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });

        var left = new DockPanel { Margin = new Thickness(0, 0, 16, 0) };
        var controls = new StackPanel();
        controls.Children.Add(_slider);

        var transport = new DockPanel();
        var playB = Ux.Button("Play / Pause", TogglePlay, accelerator: "Space");
        DockPanel.SetDock(playB, Dock.Left);
        transport.Children.Add(playB);
        _time.VerticalAlignment = VerticalAlignment.Center;
        transport.Children.Add(_time);
        controls.Children.Add(transport);

        var marks = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        marks.Children.Add(Ux.Button("Mark In", () => SetIn(Position), accelerator: "I"));
        _in.VerticalAlignment = VerticalAlignment.Center;
        _in.Margin = new Thickness(0, 0, 14, 0);
        marks.Children.Add(_in);
        marks.Children.Add(Ux.Button("Mark Out", () => SetOut(Position), accelerator: "O"));
        _out.VerticalAlignment = VerticalAlignment.Center;
        marks.Children.Add(_out);
        controls.Children.Add(marks);

        var add = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var addB = Ux.Button("Add to Selects", Add, true, "Enter adds the range");
        addB.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(addB, Dock.Right);
        add.Children.Add(addB);

        var selectsB = Ux.Button("Show Selects", () => App.Current.ShowSelects());
        selectsB.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(selectsB, Dock.Right);
        add.Children.Add(selectsB);

        _note.ToolTip = "A note for this select (optional)";
        add.Children.Add(_note);
        controls.Children.Add(add);

        _message.Margin = new Thickness(0, 8, 0, 0);
        _message.Text = "Space plays and pauses. I marks in, O marks out, Enter adds the range. Click a line at the right to jump to it. The clips themselves are not touched.";
        controls.Children.Add(_message);
        DockPanel.SetDock(controls, Dock.Bottom);
        left.Children.Add(controls);

        var stage = new Grid();
        _cantPlay = Ux.Text("", "Sub", 13, true);
        _cantPlay.HorizontalAlignment = HorizontalAlignment.Center;
        _cantPlay.VerticalAlignment = VerticalAlignment.Center;
        _cantPlay.TextAlignment = TextAlignment.Center;
        _cantPlay.Margin = new Thickness(30);
        // The thumbnail sits behind the player at 35% opacity, so something shows even when the
        // video never renders.
        if (e.Thumb is not null &&
            new ThumbConverter().Convert(e.Thumb, typeof(ImageSource), "1024", CultureInfo.InvariantCulture) is ImageSource image)
        {
            stage.Children.Add(new Image { Source = image, Stretch = Stretch.Uniform, Opacity = 0.35 });
        }
        stage.Children.Add(_player);
        stage.Children.Add(_cantPlay);
        var tile = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = stage };
        tile.SetResourceReference(Border.BackgroundProperty, "TileBg");
        left.Children.Add(tile);
        grid.Children.Add(left);

        var right = new DockPanel();
        var label = new TextBlock { Text = "SAID AND SEEN", Style = Ux.S("SectionLabel"), Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(label, Dock.Top);
        right.Children.Add(label);
        var moments = Moments();
        if (moments.Count == 0)
        {
            right.Children.Add(Ux.Text(m.SpeechEnabled
                ? "Nothing said or seen here yet. Normemex lists speech and scene changes once this file has been scanned."
                : "Scene changes appear here once this clip has been scanned. Turn on speech transcripts in Settings to list what's said, too.", "Sub", null, true));
        }
        else
        {
            var list = new ListBox { Style = Ux.S("PlainList"), ItemsSource = moments };
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Label"));
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 5, 8, 5));
            list.ItemTemplate = new DataTemplate { VisualTree = text };
            // Only a change of selection seeks, so clicking the line that is already selected does
            // nothing.
            list.SelectionChanged += (_, _) =>
            {
                if (list.SelectedItem is Moment moment) Seek(moment.T);
            };
            right.Children.Add(list);
        }
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        Content = grid;

        _player.MediaOpened += (_, _) =>
        {
            _canPlay = true;
            if(_player.NaturalDuration.HasTimeSpan) _duration = _player.NaturalDuration.TimeSpan.TotalSeconds;
            // Max(1, …) keeps the slider a usable range when the duration is still unknown.
            _slider.Maximum = Math.Max(1, _duration);
            // Opened from the Scenes view, start where the click landed.
            if (e.SceneTime is { } jump)
            {
                Seek(jump);
                SetIn(jump);
            }
            // Opening leaves the player paused and _playing false, so the first Space plays.
            _player.Pause();
        };
        _player.MediaFailed += (_, _) => CantPlay();
        // Resetting _playing means the next toggle calls Play rather than Pause.
        _player.MediaEnded += (_, _) => { _playing = false; _player.Pause(); };

        _slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));
        _slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            _dragging = false;
            Seek(_slider.Value);
        }));
        // Fires on clicks (move-to-point) and on drags, seeking live; changes made by Seek and
        // Tick are skipped through _updating.
        _slider.ValueChanged += (_, a) => { if (!_updating) SeekQuiet(a.NewValue); };

        // Polls the player every 120 ms at background priority on this window's dispatcher to keep
        // slider and time text in step.
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) => Tick(), Dispatcher);

        PreviewKeyDown += OnKey;
        // Stop and Close can throw InvalidOperationException as the window goes away; that is
        // swallowed so closing always finishes.
        Closed += (_, _) => { _tick.Stop(); try { _player.Stop(); _player.Close(); } catch (InvalidOperationException) { } };

        // Set before the media opens, so the slider works from the catalog duration even if the
        // file never plays.
        _slider.Maximum = Math.Max(1, _duration);
        // The in box is prefilled from the scene time even when the player never opens the file.
        if (e.SceneTime is { } first) _in.Text = Ux.Seconds(first);

        // Play followed by Pause makes the element start opening the file without leaving it
        // playing; a bad path or an unsupported source falls through to CantPlay.
        try { _player.Source = new Uri(path); _player.Play(); _player.Pause(); }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException or NotSupportedException) { CantPlay(); }

        // The probe runs off the UI thread; the continuation runs on the UI context, and a faulted
        // probe just keeps the catalog-based media.
        Task.Run(() => SelectMedia.From(Ffmpeg.ProbeMedia(path), e.File, path)).ContinueWith(t =>
        {
            if (t.IsFaulted) return;
            _media = t.Result;
            // The probed duration is used only when neither the catalog nor the player supplied
            // one.
            if (_duration <= 0 && _media.Duration > 0)
            {
                _duration = _media.Duration;
                _slider.Maximum = _duration;
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private List<Moment> Moments()
    {
        var all = new List<Moment>();
        foreach (var s in _m.Catalog.Speech(_e.File.Id)) all.Add(new Moment(s.T0, Fmt.Timecode(s.T0) + "  “" + s.Text + "”"));
        foreach (var (time, summary, tags) in _m.Catalog.Scenes(_e.File.Id))
        {
            // Summary and tags are joined with a dot, with tag newlines turned to spaces and empty
            // parts dropped; an empty summary and tags "dog\ncar" give "dog car".
            var words = string.Join(" · ", new[] { summary, tags.Replace('\n', ' ') }.Where(x => x.Length > 0));
            all.Add(new Moment(time, Fmt.Timecode(time) + "  scene" + (words.Length > 0 ? ": " + words : "")));
        }
        // Speech and scenes are merged into one list by start time.
        return all.OrderBy(x => x.T).ToList();
    }

    private void CantPlay()
    {
        _canPlay = false;
        _cantPlay.Text = "Windows can't play this file here.\nType the in and out times (for example 1:04 and 1:19.5), or click a line at the right, then Add to Selects.";
    }

    private double Position => _canPlay ? _player.Position.TotalSeconds : _typed;

    /// <summary>
    /// Clamps only the slider value to 0..Maximum; a seek to −3 puts both _typed and the slider at
    /// 0.
    /// </summary>
    private void Seek(double t) { SeekQuiet(t); _updating = true; _slider.Value = Math.Min(_slider.Maximum, Math.Max(0, t)); _updating = false; }
    private void SeekQuiet(double t)
    {
        // Clamped at zero but not at the duration, so stepping past the end is left to the player.
        _typed = Math.Max(0, t);
        if (_canPlay) _player.Position = TimeSpan.FromSeconds(_typed);
        _time.Text = Ux.Seconds(_typed) + (_duration > 0 ? " of " + Ux.Seconds(_duration) : "");
    }

    private void Tick()
    {
        if (!_canPlay || _dragging) return;
        var p = _player.Position.TotalSeconds;
        _typed = p;
        // The 0.05 s threshold avoids rewriting the slider for tiny drift between ticks.
        if (Math.Abs(_slider.Value - p) > 0.05) { _updating = true; _slider.Value = Math.Min(_slider.Maximum, p); _updating = false; }
        _time.Text = Ux.Seconds(p) + (_duration > 0 ? " of " + Ux.Seconds(_duration) : "");
    }

    private void TogglePlay()
    {
        // Without a playable file, Space and the Play button do nothing.
        if (!_canPlay) return;
        if (_playing) _player.Pause(); else _player.Play();
        _playing = !_playing;
    }

    private void SetIn(double t) => _in.Text = Ux.Seconds(t);
    private void SetOut(double t) => _out.Text = Ux.Seconds(t);

    /// <summary>
    /// Handled on PreviewKeyDown, so the window sees keys before the focused control does.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // The note box and the times keep the keyboard; everything else here is ours.
        var typing = Keyboard.FocusedElement is TextBox;
        // Escape and Enter are handled before the typing check, so they work from inside the text
        // boxes too.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            // Enter adds the range, even from the note box.
            Add();
            e.Handled = true;
            return;
        }
        // While a text box has focus, every other key goes to the box.
        if (typing) return;
        if (e.Key == Key.Space) { TogglePlay(); e.Handled = true; return; }
        if (e.Key == Key.I) { SetIn(Position); e.Handled = true; return; }
        if (e.Key == Key.O) { SetOut(Position); e.Handled = true; return; }
        // From 12.0 s, Shift+Left seeks to 7.0; from 3.0 s it asks for −2 and lands on 0.
        if (e.Key == Key.Left) { Seek(Position - (Keyboard.Modifiers == ModifierKeys.Shift ? 5 : 1)); e.Handled = true; return; }
        if (e.Key == Key.Right) { Seek(Position + (Keyboard.Modifiers == ModifierKeys.Shift ? 5 : 1)); e.Handled = true; }
    }

    private void Add()
    {
        // A null result means the text couldn't be read as a time; the out box starts empty, so
        // nothing is added until O is pressed or a time is typed.
        var start = Ux.ParseTime(_in.Text);
        var stop = Ux.ParseTime(_out.Text);
        if (start is not { } from || stop is not { } to)
        {
            _message.Text = "Mark an in point and an out point first (I and O), or type them as minutes:seconds.";
            return;
        }
        var media = _media;
        // When the probe found no duration but the player or catalog did, a copy of the media
        // record carries that duration.
        if (_duration > 0 && media.Duration <= 0) media = media with { Duration = _duration };
        // AddSelect returns a message on failure and null on success.
        var bad = _m.AddSelect(_e, from, to, _note.Text, media);
        if (bad is not null) { _message.Text = "Couldn't add the select: " + bad; return; }
        // The message shows the earlier time first, so in and out marked in reverse order still
        // read as a forward range.
        _message.Text = $"Added to Selects: {Ux.Seconds(Math.Min(from, to))} to {Ux.Seconds(Math.Max(from, to))}. Mark another, or open Selects to export.";
        _note.Text = "";
        _out.Text = "";
        // The next range starts where this one ended: in 1:04 and out 1:19.5 leave in at 1:19.5
        // and out cleared.
        SetIn(Math.Max(from, to));
    }

    /// <summary>
    /// One line in the right-hand list: its time in seconds and the text shown.
    /// </summary>
    private sealed record Moment(double T, string Label);
}
