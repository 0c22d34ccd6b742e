/*
 * Holds a fixed table of release notes and picks the set that matches a running version. Each
 * entry pairs a "major.minor" key with its notes, and For builds that key from a Version, so the
 * build and revision parts never affect which notes are chosen.
 */
namespace Normemex.Core;

/// <summary>
/// What changed, shown once after an update. A note the user asked for, not marketing.
/// </summary>
public static class WhatsNew
{
    /// <summary>
    /// One note: a short heading in Title and the paragraph shown under it in Text.
    /// </summary>
    public sealed record Item(string Title, string Text);

    /// <summary>Keyed by major and minor version ("1.0" keys the 1.0.x series).</summary>
    public static readonly (string Version, Item[] Items)[] Releases =
    {
        ("1.0", new[]
        {
            new Item("Normemex is on Windows",
                "Plug in an external drive and Normemex reads its file names and keeps a catalog on "
                + "this PC, so you can search the drive after it goes back in the drawer. It only reads "
                + "your drives; it never writes to them."),
            new Item("Search what was said",
                "Normemex can listen to your videos and audio files, on this PC, and make every spoken "
                + "word searchable. Search a phrase and it shows the clip and the moment it was said. "
                + "Turn it on in Settings, under Speech in video and audio. (Pro)"),
            new Item("Mark selects and send them to your editor",
                "Right-click a video or audio file and choose Mark In and Out. Collect your selects, "
                + "then export them for DaVinci Resolve or Premiere Pro. (Pro)"),
            new Item("Search by camera and format",
                "Normemex reads the camera, resolution, frame rate and codec of every clip and photo, "
                + "and shows them under the name. With Pro, type “fx6 4k 60p” or use the Camera and "
                + "Format buttons to find footage on any drive, plugged in or not. (Pro)"),
            new Item("Find people",
                "Normemex can find the faces in your photos and video and group the same person "
                + "together. Name someone once, then search their name. It runs only on this PC: face "
                + "data is never sent anywhere. Turn it on under People. (Pro)"),
            new Item("Find copies across every drive",
                "See which files exist on more than one drive, how much space the extra copies take, "
                + "and which drives hold the only copy of your work. (Pro)"),
        }),
    };

    /// <summary>
    /// Builds the key as "{Major}.{Minor}" and compares it to each entry's string exactly. For
    /// example, Version 1.0.2 gives "1.0", which returns the six items above. A version with no
    /// entry, such as 2.1, matches nothing, so FirstOrDefault returns the default tuple and Items
    /// is null, not an empty array.
    /// </summary>
    public static Item[] For(Version v) =>
        Releases.FirstOrDefault(r => r.Version == $"{v.Major}.{v.Minor}").Items;
}
