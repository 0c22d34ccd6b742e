/*
 * Defines Select, a named in/out range of a source file, and SelectMedia, that file's media
 * properties, which are stored as JSON. SelectMedia is built by From from probe info, with
 * cataloged file values and fixed defaults filling gaps. It round-trips through ToJson and
 * FromJson.
 */
using System.Text.Json;

namespace Normemex.Core;

/// <summary>JSON payload stored on a file's Media row.</summary>
public sealed record SelectMedia
{
    public string Path { get; init; } = "";
    public double Duration { get; init; }
    /// <summary>
    /// Stored JSON that lacks the frame-rate fields keeps these 30/1 defaults when deserialized.
    /// </summary>
    public int FpsNum { get; init; } = 30;
    public int FpsDen { get; init; } = 1;
    public int Width { get; init; }
    public int Height { get; init; }
    public bool HasVideo { get; init; }
    public bool HasAudio { get; init; }
    public int AudioChannels { get; init; }
    public int AudioRate { get; init; }
    public string Timecode { get; init; } = "";

    /// <summary>
    /// A zero denominator yields 30 instead of dividing by zero; for example, 30000/1001 gives
    /// about 29.97.
    /// </summary>
    public double Fps => FpsDen != 0 ? (double)FpsNum / FpsDen : 30.0;

    public string ToJson() => JsonSerializer.Serialize(this);

    public static SelectMedia FromJson(string json)
    {
        // The JSON literal null deserializes to null, and malformed text throws JsonException;
        // both give an instance with default values.
        try { return JsonSerializer.Deserialize<SelectMedia>(json) ?? new SelectMedia(); }
        catch (JsonException) { return new SelectMedia(); }
    }

    /// <summary>Build from FFmpeg probe info, falling back to cataloged dimensions.</summary>
    public static SelectMedia From(Ai.Ffmpeg.MediaInfo? info, FileRecord file, string path) => new()
    {
        Path = path,
        Duration = info?.Duration ?? file.Duration ?? 0,
        FpsNum = info is { HasVideo: true } ? info.FpsNum : 30,
        FpsDen = info is { HasVideo: true } ? info.FpsDen : 1,
        Width = info?.Width ?? file.Width ?? 0,
        Height = info?.Height ?? file.Height ?? 0,
        HasVideo = info?.HasVideo ?? file.Kind == FileKind.Video,
        HasAudio = info?.HasAudio ?? true,
        AudioChannels = info is { HasAudio: true } ? info.AudioChannels : 2,
        AudioRate = info is { HasAudio: true } ? info.AudioRate : 48000,
        Timecode = info?.Timecode ?? "",
    };
}

/// <summary>A working range of a source file. In/Out in seconds source-relative.</summary>
public sealed record Select(
    long Id,
    long FileId,
    long DriveId,
    string Name,
    double In,
    double Out,
    string Note,
    int Position,
    DateTime Created,
    SelectMedia Media)
{
    /// <summary>
    /// A reversed range reports zero instead of a negative length; for example, In 12 and Out 10
    /// gives 0.
    /// </summary>
    public double Length => Math.Max(0, Out - In);
}
