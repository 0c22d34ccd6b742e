using System.Windows;
using System.Windows.Controls;
using Normemex.Core;

namespace Normemex.App;

/// <summary>A drive Normemex has not seen: catalog it under a name and colour, or leave it out.</summary>
public sealed class NewDriveWindow : Window
{
    public NewDriveWindow(AppModel m, VolumeInfo v)
    {
        // An unnamed volume is offered under its root instead, so the heading and the default name
        // are never blank.
        var label = v.Name.Length > 0 ? v.Name : v.Root;
        Ux.Dress(this, "New drive · Normemex", 460);
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ux.Heading($"Catalog {label}?"));
        panel.Children.Add(Ux.Text("Normemex lists its files so you can find them when it's unplugged. Nothing on the drive is changed.", "Sub", 13, true));
        var name = new TextBox { Style = Ux.S("Field"), Text = label, Margin = new Thickness(0, 14, 0, 8) };
        panel.Children.Add(name);
        // New drives take the palette's colours in turn, as added folders do.
        var color = new ComboBox { ItemsSource = Theme.DriveColors.Keys, SelectedIndex = m.Drives.Count % Theme.DriveColors.Count };
        panel.Children.Add(color);
        var said = Ux.Text("", "Sub", wrap: true);
        said.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(said);

        var add = Ux.Button("Catalog", () =>
        {
            try
            {
                // A blank or all-space entry falls back to that label. If the drive limit is hit,
                // the window stays open and the message shows beneath the colour.
                m.Manager.CatalogNewDrive(v, name.Text.Trim().Length > 0 ? name.Text.Trim() : label, (string)color.SelectedItem);
                Close();
            }
            catch (DriveLimitException e) { said.Text = e.Message; }
        }, primary: true);
        add.IsDefault = true;
        // Ignoring is a choice kept by the manager, not just a dismissal of this window.
        var later = Ux.Button("Not Now", () => { m.Manager.Ignore(v); Close(); },
            tip: "It isn't offered again when plugged in; Settings can add it back.");
        panel.Children.Add(Ux.Row(add, later));
        Content = panel;
    }
}
