using System.Windows;
using System.Windows.Controls;
using Normemex.Core;

namespace Normemex.App;

/// <summary>The people Find people has grouped, with how often each appears, and naming them.</summary>
public sealed class PeopleWindow : Window
{
    readonly AppModel _m;
    readonly ListBox _list = new() { Style = Ux.S("PlainList") };
    readonly TextBlock _summary = Ux.Text("", "Sub", 13, true);

    /// <summary><paramref name="Face"/> is the crop of the person's clearest face, so they can be told apart before naming.</summary>
    sealed record Row(Person Person, string Line, string? Face);

    public PeopleWindow(AppModel m)
    {
        _m = m;
        Ux.Dress(this, "People · Normemex", 560, 600);
        // Without Pro the upsell replaces the page and the constructor returns early. Load is then
        // never subscribed, so there is nothing to undo on close.
        if (!m.IsPro)
        {
            Content = Ux.Upsell("Find people is part of Pro", AppModel.PeopleWhat);
            return;
        }

        var page = new DockPanel { Margin = new Thickness(24, 20, 24, 18) };
        var head = new StackPanel();
        head.Children.Add(Ux.Heading("People"));
        var what = Ux.Text(AppModel.PeopleWhat, "Sub", 13, true);
        what.Margin = new Thickness(0, 6, 0, 6);
        head.Children.Add(what);
        head.Children.Add(_summary);
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        var foot = Ux.Row(Ux.Button("Name…", NamePerson, primary: true, tip: "Give the selected person a name"));
        DockPanel.SetDock(foot, Dock.Bottom);
        page.Children.Add(foot);
        var box = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = _list, Margin = new Thickness(0, 10, 0, 0) };
        box.SetResourceReference(Border.BorderBrushProperty, "Line");
        page.Children.Add(box);
        Content = page;

        // The face crop, left of the line; with no crop on disk the converter gives no image and the line stands alone.
        var template = new FrameworkElementFactory(typeof(StackPanel));
        template.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        template.SetValue(MarginProperty, new Thickness(12, 6, 12, 6));
        var face = new FrameworkElementFactory(typeof(Image));
        // The crop path is a string passed to the converter; a null path gives no image.
        face.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding(nameof(Row.Face)) { Converter = new ThumbConverter(), ConverterParameter = "80" });
        face.SetValue(HeightProperty, 40.0);
        face.SetValue(MarginProperty, new Thickness(0, 0, 10, 0));
        template.AppendChild(face);
        var line = new FrameworkElementFactory(typeof(TextBlock));
        line.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Row.Line)));
        line.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        template.AppendChild(line);
        // The template is built in code because this window has no XAML.
        _list.ItemTemplate = new DataTemplate { VisualTree = template };
        _list.MouseDoubleClick += (_, _) => NamePerson();
        // Renaming or sorting elsewhere reloads the open list.
        m.PeopleChanged += Load;
        // Removing the handler on close keeps the model from holding and refreshing a closed
        // window.
        Closed += (_, _) => m.PeopleChanged -= Load;
        Load();
    }

    void Load()
    {
        // Hidden people are left out of both the list and the count in the summary.
        var people = _m.Catalog.People().Where(p => !p.Hidden).ToList();
        _list.ItemsSource = people.Select(p => new Row(p,
            $"{(p.Name.Length > 0 ? p.Name : "Not named yet")} · {Fmt.Count(p.Files, "file", "files")}",
            p.CoverFaceId is { } cover ? _m.Catalog.FaceCropPath(cover) : null)).ToList();
        _summary.Text = people.Count == 0
            ? "No one found yet. Turn on Find people in Settings, then plug in a drive with photos or video."
            : Fmt.Count(people.Count, "person", "people") + ". Name someone and search their name.";
    }

    void NamePerson()
    {
        // With nothing selected, the button and a double-click on empty space do nothing.
        if (_list.SelectedItem is not Row row) return;
        var name = TextPrompt.Ask(this, "Name", "Who is this?", row.Person.Name);
        // A cancelled prompt (null) or a blank answer leaves the person as they were.
        if (name is null || name.Trim().Length == 0) return;
        _m.Catalog.NamePerson(row.Person.Id, name.Trim());
        // Sorting compares the other faces with the person just named.
        _m.SortPersonSoon(row.Person.Id);
        _m.NotePeopleChanged();
    }
}
