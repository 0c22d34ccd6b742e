namespace Normemex.Core;

/// <summary>What a file is, stored in <c>files.kind</c> as the lower-case word.</summary>
public enum FileKind { Image, Video, Audio, Doc, Other }

/// <summary>Extensions by kind, and the stored words for each kind.</summary>
public static class FileKinds
{
    // Extensions are lower case without the dot.
    public static readonly HashSet<string> OcrImageExts = ["jpg", "jpeg", "png", "bmp", "gif", "tif", "tiff", "webp", "heic", "heif"];
    public static readonly HashSet<string> ImageExts =
    [
        .. OcrImageExts, "avif", "ico", "svg", "psd",
        "arw", "cr2", "cr3", "nef", "nrw", "dng", "raf", "orf", "rw2", "pef", "srw", "x3f", "3fr", "erf", "mrw", "raw",
    ];
    public static readonly HashSet<string> VideoExts =
        ["mp4", "mov", "m4v", "avi", "mkv", "mts", "m2ts", "mxf", "webm", "wmv", "mpg", "mpeg", "3gp", "flv", "braw", "r3d", "insv"];
    public static readonly HashSet<string> AudioExts = ["mp3", "wav", "m4a", "aac", "flac", "ogg", "opus", "wma", "aif", "aiff"];
    public static readonly HashSet<string> DocExts =
        ["pdf", "doc", "docx", "odt", "rtf", "txt", "md", "htm", "html", "srt", "vtt", "csv", "xls", "xlsx", "ppt", "pptx", "epub"];

    /// <summary>A missing or unknown word reads as Other.</summary>
    public static FileKind Parse(string? raw) => raw switch
    {
        "image" => FileKind.Image,
        "video" => FileKind.Video,
        "audio" => FileKind.Audio,
        "doc" => FileKind.Doc,
        _ => FileKind.Other,
    };

    public static string Raw(FileKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>"Clip.MOV" gives "mov"; a name without a dot gives "".</summary>
    public static string ExtOf(string fileName) => Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();

    public static FileKind KindOf(string ext) =>
        ImageExts.Contains(ext) ? FileKind.Image
        : VideoExts.Contains(ext) ? FileKind.Video
        : AudioExts.Contains(ext) ? FileKind.Audio
        : DocExts.Contains(ext) ? FileKind.Doc
        : FileKind.Other;
}
