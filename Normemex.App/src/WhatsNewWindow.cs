using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Normemex.Core;

namespace Normemex.App;

/// "What's New": once after an update - the version the catalog remembers
/// is the trigger (a first run with nothing recorded doesn't count as an update).
public sealed class WhatsNewWindow : Window
{
    public WhatsNewWindow(AppModel m, WhatsNew.Item[] items)
    {
        // Items come from WhatsNew.For(AppModel.AppVersion) in ShowIfUpdated, so they cover the
        // running version.
        Ux.Dress(this, "What's New · Normemex", 560);
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(30, 26, 30, 24) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/icon-64.png")), Width = 44, Height = 44 });
        var title = Ux.Heading($"What's New in Normemex {AppModel.AppVersion.Major}.{AppModel.AppVersion.Minor}");
        title.Margin = new Thickness(14, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);
        panel.Children.Add(head);
        foreach (var item in items)
        {
            panel.Children.Add(new TextBlock
            {
                Text = item.Title, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 3),
            });
            panel.Children.Add(Ux.Text(item.Text, "Sub", 13));
        }

        // Point at what a higher tier adds; Pro has nothing left to pitch.
        var pitch = m.Tier switch
        {
            LicenseTier.Personal =>
                "Speech search, selects, copies, search by camera and format, and Find people come with Pro. Your Personal plan has everything else.",
            LicenseTier.Pro => null,
            _ =>
                "Search inside files and smart search come with Personal and Pro. Speech search, selects, copies, search by camera and format, and Find people come with Pro.",
        };
        if (pitch is not null)
        {
            var note = Ux.Text(pitch, "Sub");
            note.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(note);
        }

        var done = Ux.Button("Continue", Close, primary: true);
        done.IsDefault = true;
        // Both Enter and Esc close the window through the one button.
        done.IsCancel = true;
        done.HorizontalAlignment = HorizontalAlignment.Right;
        done.Margin = new Thickness(0, 20, 0, 0);
        panel.Children.Add(done);
        Content = panel;
    }

    /// Shows once after an update. Records the version regardless, so each
    /// update is counted exactly once.
    public static void ShowIfUpdated(AppModel m)
    {
        // Only major.minor is compared, so going from 2.3.1 to 2.3.4 keeps "2.3" and shows
        // nothing.
        var current = $"{AppModel.AppVersion.Major}.{AppModel.AppVersion.Minor}";
        var recorded = m.Catalog.Setting("whatsNewShown");
        // The version is written before any checks, so a first run is recorded too and the next
        // launch counts as already seen.
        m.Catalog.SetSetting("whatsNewShown", current);
        if (recorded is null || recorded == current) return; // first run, or already seen
        // A null list means there is nothing to show for this version, and it is still marked as
        // seen.
        if (WhatsNew.For(AppModel.AppVersion) is { } items)
            new WhatsNewWindow(m, items).Show();
    }
}
