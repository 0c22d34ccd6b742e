using Normemex.Core.Ai;
using Normemex.Core.Scan;

namespace Normemex.Core;

// Speech: what was said in video and audio, and when.
public sealed partial class Catalog
{
    /// <summary>Replaces the file's transcript and marks the speech pass done; an empty list means nothing was said.</summary>
    public void StoreSpeech(long fileId, IReadOnlyList<SpeechSegment> segments) => Write(db =>
    {
        db.Execute("DELETE FROM speech_segments WHERE file_id = ?", fileId);
        using var add = db.Prepare("INSERT INTO speech_segments (file_id, t0, t1, text) VALUES (?, ?, ?, ?)");
        foreach (var s in segments) add.Execute(fileId, s.T0, s.T1, s.Text);
        db.Execute("UPDATE files SET pass_speech = 1 WHERE id = ?", fileId);
    });

    /// <summary>The file's transcript in time order.</summary>
    public IReadOnlyList<SpeechSegment> Speech(long fileId) => Read(db => db.Query(
        "SELECT t0, t1, text FROM speech_segments WHERE file_id = ? ORDER BY t0, rowid", fileId)
        .Select(r => new SpeechSegment(r.Dbl("t0"), r.Dbl("t1"), r.Str("text"))).ToList());

    /// <summary>Video and audio whose speech pass finished without a transcript are listened to again.</summary>
    public void RequeueSpeech() => Write(db => db.Execute(
        "UPDATE files SET pass_speech = 0 WHERE is_dir = 0 AND kind IN ('video', 'audio') AND pass_speech = ?",
        PassStatus.Skipped));
}
