/*
 * Turns a raw search string into a ParsedQuery in ordered passes that share a set of consumed word
 * indices. Typographic quotes are first made straight, so quoted phrases can be pulled out and the
 * rest split into whitespace-separated words. Drive names then claim words, then enrolled people,
 * then multi-word camera names, each pass skipping words an earlier pass claimed. A final pass
 * turns each remaining word into a filter or a name term.
 */
using System.Text.RegularExpressions;

namespace Normemex.Core;

/// <summary>Turns what you type into a <see cref="ParsedQuery"/>: "quoted phrase", name terms,
/// drive names ("work drive", "seagate"), file types ("videos" / "mp4" / ".wav"),
/// and sizes ("large" = files over 500 MB).</summary>
public static class QueryParser
{
    /// <summary>
    /// Byte bounds in decimal units; a null side leaves that bound as it was.
    /// </summary>
    static readonly Dictionary<string, (long? Min, long? Max)> SizeWords = new()
    {
        ["large"] = (500_000_000, null),
        ["big"]   = (500_000_000, null),
        ["huge"]  = (2_000_000_000, null),
        ["small"] = (null, 10_000_000),
        ["tiny"]  = (null, 1_000_000),
    };

    static readonly Dictionary<string, FileKind> KindWords = new()
    {
        ["video"] = FileKind.Video, ["videos"] = FileKind.Video, ["footage"] = FileKind.Video, ["clip"] = FileKind.Video, ["clips"] = FileKind.Video, ["movie"] = FileKind.Video,
        ["photo"] = FileKind.Image, ["photos"] = FileKind.Image, ["image"] = FileKind.Image, ["images"] = FileKind.Image, ["picture"] = FileKind.Image, ["pictures"] = FileKind.Image, ["pic"] = FileKind.Image, ["screenshot"] = FileKind.Image, ["screenshots"] = FileKind.Image,
        ["audio"] = FileKind.Audio, ["song"] = FileKind.Audio, ["songs"] = FileKind.Audio, ["music"] = FileKind.Audio, ["sound"] = FileKind.Audio, ["track"] = FileKind.Audio,
        ["doc"] = FileKind.Doc, ["docs"] = FileKind.Doc, ["document"] = FileKind.Doc, ["documents"] = FileKind.Doc, ["pdf"] = FileKind.Doc, ["pdfs"] = FileKind.Doc, ["spreadsheet"] = FileKind.Doc, ["slides"] = FileKind.Doc,
    };

    /// <summary>
    /// Needs at least one character between the quotes, so an unpaired quote or an empty "" pair
    /// stays in the text.
    /// </summary>
    static readonly Regex QuoteRe = new("\"([^\"]+)\"", RegexOptions.Compiled);
    static readonly char[] PunctuationChars = "!\"#%&'()*,-./:;?@[\\]_{}¡§«¶·»¿‐‑‒–—―‘’‚‛“”„‟•…‰′″‹›".ToCharArray();

    public static ParsedQuery Parse(string raw, IReadOnlyList<Drive> drives, MediaVocabulary? media = null, IReadOnlyList<(long Id, string Name)>? people = null)
    {
        var result = new ParsedQuery { Raw = raw };
        var rest = raw;
        // Curly and angle quotes become straight ones so QuoteRe can pair them; "«photo»" becomes
        // a phrase just as "\"photo\"" does.
        foreach (var qq in new[] { "“", "”", "„", "«", "»" })
            rest = rest.Replace(qq, "\"");
        foreach (Match m in QuoteRe.Matches(rest))
            result.Phrases.Add(m.Groups[1].Value);
        // Blanking the matched phrases keeps their words out of the later passes and out of Terms.
        rest = QuoteRe.Replace(rest, " ");

        // drives: match drive names against windows of up to three query words, longest first;
        // a drive also matches on the first word of its name alone ("seagate" for "seagate portable").
        var driveList = drives.Select(d => (Drive: d, Low: d.Name.ToLowerInvariant())).ToList();
        // A null separator splits on any whitespace; the indices of this array are what every pass
        // records in consumed.
        var words = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var consumed = new HashSet<int>();
        for (int i = 0; i < words.Length;)
        {
            bool matched = false;
            // Trying the longest window first lets "work drive" bind as one drive before "work"
            // alone is tried.
            for (int len = Math.Min(3, words.Length - i); len >= 1; len--)
            {
                string window = string.Join(" ", words[i..(i + len)]).ToLowerInvariant();
                // Words are compared as typed, without trimming punctuation, so "seagate," misses.
                // The first-word rule only applies when the whole name is at least three
                // characters long. If two drives share a first word, the first one in the list
                // wins.
                var drive = driveList.FirstOrDefault(d => d.Low == window || (d.Low.Length >= 3 && window == d.Low.Split(' ')[0]));
                if (drive.Drive is not null)
                {
                    result.Filters.DriveIds.Add(drive.Drive.Id);
                    for (int k = i; k < i + len; k++) consumed.Add(k);
                    i += len; matched = true; break;
                }
            }
            if (!matched) i++;
        }

        // people (faces): match enrolled names against windows of up to three words, longest first,
        // so a full name binds as one unit. A single word also binds if it is the first name of
        // exactly one person; a first name that several people share binds no one.
        if (people is { Count: > 0 })
        {
            // Names with no words are dropped, which keeps the Words[0] lookup below from failing.
            var enrolled = people.Select(p => (p.Id, Words: p.Name.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))).Where(p => p.Words.Length > 0).ToList();
            int g = 0;
            while (g < words.Length)
            {
                bool matched = false;
                if (!consumed.Contains(g))
                    for (int len = Math.Min(3, words.Length - g); len >= 1; len--)
                    {
                        // A window overlapping a word claimed as a drive is skipped, so a shorter
                        // window is tried next.
                        if (Enumerable.Range(g, len).Any(consumed.Contains)) continue;
                        var window = words[g..(g + len)].Select(x => x.ToLowerInvariant().Trim(PunctuationChars)).ToArray();
                        var hit = enrolled.Where(p => p.Words.SequenceEqual(window)).ToList();
                        // The first-name fallback applies only to one-word windows and needs
                        // exactly one match. With two people named Anna, "anna" binds no one and
                        // falls through to the later passes. Two people with the same full name
                        // also bind no one.
                        if (hit.Count == 0 && len == 1) { hit = enrolled.Where(p => p.Words[0] == window[0]).ToList(); if (hit.Count != 1) hit.Clear(); }
                        if (hit.Count == 1)
                        {
                            result.Filters.PersonIds.Add(hit[0].Id);
                            for (int t = g; t < g + len; t++) consumed.Add(t);
                            g += len; matched = true; break;
                        }
                    }
                if (!matched) g++;
            }
        }

        // 2-3 word camera names beat the one-word meanings below
        if (media is not null)
            for (int i = 0; i < words.Length;)
            {
                bool matched = false;
                if (!consumed.Contains(i))
                    for (int len = Math.Min(3, words.Length - i); len >= 2; len--)
                    {
                        if (Enumerable.Range(i, len).Any(consumed.Contains)) continue;
                        var clipWords = words[i..(i + len)].SelectMany(MediaVocabulary.Split).ToList();
                        if (media.IsCameraPhrase(clipWords))
                        {
                            // Keeps both the vocabulary's joined form and the words as typed
                            // (lowercased).
                            result.Filters.Media.Add(new MediaWord(MediaWhat.Camera, string.Join(" ", clipWords), 0, string.Join(" ", words[i..(i + len)]).ToLowerInvariant()));
                            for (int k = i; k < i + len; k++) consumed.Add(k);
                            i += len; matched = true; break;
                        }
                    }
                if (!matched) i++;
            }

        // Each leftover word takes the first rule that fits, and continue skips the rest, so a
        // year, size or kind word never becomes a term.
        for (int i = 0; i < words.Length; i++)
        {
            if (consumed.Contains(i)) continue;
            // Only commas and semicolons are trimmed here, so "videos," hits KindWords but
            // "videos." does not.
            var w = words[i].ToLowerInvariant().Trim(',', ';');
            if (w.Length == 0) continue;

            if (media is not null)
            {
                var mw = MediaWords.Format(w);
                if (mw is not null) { result.Filters.Media.Add(mw); continue; }
                if (media.IsCameraWord(w)) { result.Filters.Media.Add(new MediaWord(MediaWhat.Camera, w, 0, w)); continue; }
            }

            if (w.StartsWith('.') && w.Length > 1) { result.Filters.Exts.Add(w[1..]); continue; }   // .wav, .mp4
            if (w.StartsWith("ext:")) { result.Filters.Exts.Add(w[4..]); continue; }
            // The value is whatever follows the first colon; a later in: or folder: word replaces
            // an earlier one.
            if (w.StartsWith("in:") || w.StartsWith("folder:")) { result.Filters.FolderPrefix = w[(w.IndexOf(':') + 1)..]; continue; }
            if (w is "mounted" or "plugged") { result.Filters.MountedOnly = true; continue; }
            // Only 1990–2099 counts as a year; "1985" or "42" falls through and ends up a term.
            if (int.TryParse(w, out int year) && year is >= 1990 and <= 2099) { result.Filters.Years.Add(year); continue; }
            if (SizeWords.TryGetValue(w, out var size))
            {
                // "large tiny" leaves MinSize 500,000,000 and MaxSize 1,000,000, since each word
                // sets only its own side.
                result.Filters.MinSize = size.Min ?? result.Filters.MinSize;
                result.Filters.MaxSize = size.Max ?? result.Filters.MaxSize;
                continue;
            }
            if (KindWords.TryGetValue(w, out var kind)) { result.Filters.Kinds.Add(kind); continue; }

            // a bare known extension ("mp4") counts as an extension and is still kept as a term
            if (FileKinds.VideoExts.Contains(w) || FileKinds.ImageExts.Contains(w) || FileKinds.AudioExts.Contains(w) || FileKinds.DocExts.Contains(w))
                result.Filters.Exts.Add(w);

            // Bare extensions reach this point too, so "mp4" lands in both Exts and Terms; a word
            // that is only punctuation is dropped.
            w = w.Trim(PunctuationChars);
            if (w.Length > 0) result.Terms.Add(w);
        }

        return result;
    }
}
