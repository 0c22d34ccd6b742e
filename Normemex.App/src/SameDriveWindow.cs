using System.Windows;
using System.Windows.Controls;
using Normemex.Core;

namespace Normemex.App;

/// <summary>A drive with no identity of its own that resembles one in the catalog: never assumed, asked.</summary>
public sealed class SameDriveWindow : Window
{
    public SameDriveWindow(AppModel m, VolumeInfo v, Drive candidate, double similarity)
    {
        Ux.Dress(this, "Same drive? · Normemex", 460);
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ux.Heading($"Is this {candidate.Name}?"));
        panel.Children.Add(Ux.Text(
            $"The drive at {v.Root} looks like {candidate.Name}, last seen {Fmt.Ago(candidate.LastSeen)}: " +
            $"{similarity:P0} of the names at its top level match.", "Sub", 13, true));
        // The volume is merged under the candidate's id.
        var same = Ux.Button($"Yes, It's {candidate.Name}", () => { m.Manager.MergeIntoExisting(v, candidate.Id); Close(); }, primary: true);
        // "No" never merges. It hands the same volume to the new-drive question, where it can be
        // cataloged or ignored.
        var other = Ux.Button("No, It's Another Drive", () => { new NewDriveWindow(m, v).Show(); Close(); });
        panel.Children.Add(Ux.Row(same, other));
        Content = panel;
    }
}
