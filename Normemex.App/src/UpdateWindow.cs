/*
 * Builds the update prompt in code: a heading with the offered version, the installed version plus
 * the download size when it is known, one bullet per release note, a status line and a
 * right-aligned row of three buttons. Skip stores the offered version under a setting and closes,
 * Later only closes, and Install starts InstallAsync. Closing the window by any route cancels the
 * shared token source.
 */
using System.Windows;
using System.Windows.Controls;
using Normemex.Core;

namespace Normemex.App;

/// The one dialog an update needs: what's new, and the choice to install,
/// skip this version, or come back later.
public sealed partial class UpdateWindow : Window
{
    readonly AppModel _m;
    readonly UpdateInfo _info;
    readonly Button _install, _later, _skip;
    readonly TextBlock _status = Ux.Text("", "Sub");
    readonly CancellationTokenSource _cancel = new();

    public UpdateWindow(AppModel m, UpdateInfo info)
    {
        _m = m;
        _info = info;
        Ux.Dress(this, "Update · Normemex", 520);
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };
        panel.Children.Add(Ux.Heading($"Normemex {info.Version.ToString(3)} is available"));
        // The size sentence is dropped when info.Bytes is zero or less, so 0 gives only "You have
        // x.y.z.".
        var have = Ux.Text(
            $"You have {AppModel.AppVersion.ToString(3)}.{(info.Bytes > 0 ? $" The download is {Fmt.Bytes(info.Bytes)}." : "")}", "Sub", 13);
        have.Margin = new Thickness(0, 6, 0, 10);
        panel.Children.Add(have);
        foreach (var line in info.Notes)
            panel.Children.Add(Ux.Text($"•  {line}"));
        _status.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(_status);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        _skip = Ux.Button("Skip This Version", () =>
        {
            // Remember the skip so this version isn't offered again.
            m.Catalog.SetSetting("updatesSkippedVersion", info.Version.ToString(3));
            Close();
        });
        _later = Ux.Button("Later", Close);
        // The discard starts the install without awaiting it, so the click handler returns at
        // once.
        _install = Ux.Button("Install and Restart", () => _ = InstallAsync(), primary: true);
        _install.Margin = new Thickness(0);
        row.Children.Add(_skip);
        row.Children.Add(_later);
        row.Children.Add(_install);
        panel.Children.Add(row);
        Content = panel;

        Closed += (_, _) => _cancel.Cancel();
    }
}
