/*
 * Keeps an append-only diagnostic log in a configurable folder and builds a plain-text status
 * report. Note and Tail share one lock, so writes, rotation and reads never overlap, and both do
 * nothing while Folder is null. Once the log passes MaxLogBytes, the next Note renames it to the
 * old log, so at most two files exist. Report queries the catalog for each drive's backlog and the
 * scheduler for its current tasks, then appends Tail of the shared log.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Normemex.Core;

/// <summary>Keeps a small rotating diagnostic log and assembles a status report.</summary>
public sealed class Diagnostics
{
    /// <summary>
    /// Report reads its log tail from this instance, so this is the one that should be given a
    /// Folder.
    /// </summary>
    public static Diagnostics Shared { get; } = new();

    public const int MaxLogBytes = 400_000;

    private readonly object _lock = new();
    private string? _folder;

    public string? Folder { get { lock (_lock) return _folder; } set { lock (_lock) _folder = value; } }
    public string? LogPath => Folder is { } f ? Path.Combine(f, "diagnostics.log") : null;
    public string? OldLogPath => Folder is { } f ? Path.Combine(f, "diagnostics.old.log") : null;

    public void Note(string line)
    {
        lock (_lock)
        {
            if (_folder is null) return;
            try
            {
                var path = Path.Combine(_folder, "diagnostics.log");
                // Rotation happens before the append, so the current file can end up slightly
                // larger than MaxLogBytes. Rotating replaces any earlier old log.
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                    File.Move(path, Path.Combine(_folder, "diagnostics.old.log"), overwrite: true);
                // Line breaks in the message are replaced with spaces, so each Note adds exactly
                // one timestamped line.
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line.ReplaceLineEndings(" ")}{Environment.NewLine}", Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The last characters of the previous and current log, starting at a line break where possible.</summary>
    public string Tail(int maxChars = 60_000)
    {
        lock (_lock)
        {
            if (_folder is null) return "";
            var all = new StringBuilder();
            foreach (var name in new[] { "diagnostics.old.log", "diagnostics.log" })
            {
                try
                {
                    var path = Path.Combine(_folder, name);
                    if (File.Exists(path)) all.Append(File.ReadAllText(path, Encoding.UTF8));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            var text = all.ToString();
            if (text.Length <= maxChars) return text;
            // Searches for a line break at or after the start of the last maxChars characters. For
            // example, with 100 characters, maxChars 60 and a '\n' at index 45, it returns
            // text[46..], which is 54 characters. With no later break it returns the last 60
            // characters.
            var cut = text.IndexOf('\n', text.Length - maxChars);
            return cut < 0 ? text[^maxChars..] : text[(cut + 1)..];
        }
    }

    /// <summary>The full report, assembled in memory.</summary>
    public static string Report(Catalog catalog, Scheduler? scheduler, string appVersion, string? licenseLine = null)
    {
        var text = new StringBuilder();
        text.AppendLine("Normemex for Windows diagnostic report");
        text.AppendLine($"Made: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        text.AppendLine($"Normemex: {appVersion}");
        text.AppendLine($"Windows: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        text.AppendLine($"Processor: {Environment.ProcessorCount} threads · Memory: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_000_000_000.0:0.#} GB");
        text.AppendLine($"Plan: {catalog.Tier}{(licenseLine is null ? "" : " · " + licenseLine)}");
        text.AppendLine($"Catalog: {catalog.Paths.Root}");
        try
        {
            var info = new FileInfo(catalog.Paths.Database);
            // A missing database file throws FileNotFoundException, which is an IOException, so
            // the size line is simply left out.
            text.AppendLine($"Catalog file: {info.Length / 1_000_000.0:0.#} MB");
        }
        catch (IOException) { }
        text.AppendLine($"Smart search models: {(new Ai.ModelStore(catalog.Paths).Installed ? "installed" : "not installed")} · " +
                        $"Speech model: {(new Ai.SpeechModel(catalog.Paths).Installed ? "installed" : "not installed")} · " +
                        $"Speech transcripts: {(catalog.Setting("speechEnabled") == "1" ? "on" : "off")} · " +
                        $"FFmpeg: {(Ai.Ffmpeg.Available ? "found" : "not found")}");

        text.AppendLine();
        text.AppendLine("Drives");
        foreach (var d in catalog.Drives())
        {
            var s = catalog.Stats(d.Id);
            var (speechTotal, speechLeft) = catalog.SpeechProgress(d.Id);
            text.AppendLine($"  #{d.Id} {d.Name}: {(d.IsMounted ? "plugged in at " + d.MountPath : "unplugged")}{(d.Paused ? ", paused" : "")}" +
                            $", {d.Filesystem}{(d.Protocol is null ? "" : " over " + d.Protocol)}, {s.Files:N0} files");
            // The speech figure shows completed items: total minus those left. For example, 40
            // total with 10 left prints "30 of 40".
            text.AppendLine($"     waiting: thumbnails {s.Pending.Thumbnails:N0}, text {s.Pending.Text:N0}, OCR {s.Pending.Ocr:N0}, tags {s.Pending.Tags:N0}, " +
                            $"meaning {s.Pending.Embeddings:N0}, scenes {s.PendingScenes:N0}, speech {speechTotal - speechLeft:N0} of {speechTotal:N0}, " +
                            $"read failures {catalog.ReadFailureCount(d.Id):N0}");
        }
        text.AppendLine($"  copies still to check: {catalog.PendingHashes():N0}");

        text.AppendLine();
        text.AppendLine("Working on right now");
        if (scheduler is not null)
        {
            var state = scheduler.State;
            // A pause reason takes priority over the current pass name, and "idle" appears only
            // when both are null.
            text.AppendLine($"  state: {state.Paused ?? state.Pass ?? "idle"}");
            foreach (var (task, file, since) in scheduler.Working())
                text.AppendLine($"  {task}: {file} · {(DateTime.UtcNow - since).TotalSeconds:0} s");
        }
        else text.AppendLine("  (background work isn't running in this program)");

        text.AppendLine();
        text.AppendLine("Recent log");
        text.Append(Shared.Tail());
        return text.ToString();
    }
}
