using System.Windows;
using System.Windows.Controls;

namespace Normemex.App;

/// <summary>A small modal box that asks for one line of text.</summary>
public static class TextPrompt
{
    /// <summary>The text typed, or null when the person cancelled.</summary>
    public static string? Ask(Window owner, string title, string prompt, string initial)
    {
        var w = new Window { Owner = owner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        Ux.Dress(w, title, 420);
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var box = new TextBox { Style = Ux.S("Field"), Text = initial, Margin = new Thickness(0, 8, 0, 0) };
        var ok = Ux.Button("OK", () => w.DialogResult = true, primary: true);
        ok.IsDefault = true;
        // A cancel button closes a dialog by itself.
        var cancel = Ux.Button("Cancel", () => { });
        cancel.IsCancel = true;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Ux.Text(prompt, wrap: true));
        panel.Children.Add(box);
        panel.Children.Add(Ux.Row(ok, cancel));
        w.Content = panel;
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return w.ShowDialog() == true ? box.Text : null;
    }
}
