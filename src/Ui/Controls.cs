using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Shorthand.Ui;

/// <summary>A page of the main window.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    /// <summary>True when the page fills the window itself instead of scrolling.</summary>
    public virtual bool Fills => false;
    /// <summary>Called each time the page comes into view.</summary>
    public virtual void Shown() { }
}

/// <summary>A drop-down list of (text, value) items.</summary>
public sealed class Dropdown : ComboBox
{
    bool _quiet;

    /// <summary>Raised when the user picks an item; not by SetItems or by setting Value.</summary>
    public event Action? Changed;

    public Dropdown()
    {
        FontSize = 13;
        SelectionChanged += (_, _) => { if (!_quiet) Changed?.Invoke(); };
    }

    public void SetItems(IEnumerable<(string Text, object Value)> items, object? selected)
    {
        _quiet = true;
        Items.Clear();
        foreach (var (text, value) in items) Items.Add(new ComboBoxItem { Content = text, Tag = value });
        _quiet = false;
        Value = selected;
    }

    /// <summary>The selected item's value; setting it selects the item with an equal value.</summary>
    public object? Value
    {
        get => (SelectedItem as ComboBoxItem)?.Tag;
        set
        {
            _quiet = true;
            SelectedItem = Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, value));
            _quiet = false;
        }
    }
}

/// <summary>Rows of text under a header, in columns as wide as their weights.</summary>
public sealed class Table : UserControl
{
    readonly (string Header, double Weight, bool Right)[] _columns;
    readonly StackPanel _rows = new();

    public Table(params (string Header, double Weight, bool Right)[] columns)
    {
        _columns = columns;
        Content = Kit.Stack(0, Line(columns.Select(c => c.Header).ToArray(), _ => Kit.Faint, true), _rows);
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush>? colour = null, string empty = "")
    {
        _rows.Children.Clear();
        if (rows.Count == 0) _rows.Children.Add(new Border { Padding = new Thickness(0, 10, 0, 4), Child = Kit.T(empty, 12.5, Kit.Faint, wrap: true) });
        for (int r = 0; r < rows.Count; r++)
        {
            int row = r;
            _rows.Children.Add(Line(rows[r], c => colour?.Invoke(row, c) ?? Kit.Fg, false));
        }
    }

    Border Line(string[] cells, Func<int, Brush> colour, bool header)
    {
        var grid = new Grid();
        for (int c = 0; c < _columns.Length; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_columns[c].Weight, GridUnitType.Star) });
            var text = Kit.T(c < cells.Length ? cells[c] : "", header ? 12 : 13, colour(c), header, !header);
            text.TextAlignment = _columns[c].Right ? TextAlignment.Right : TextAlignment.Left;
            text.Margin = new Thickness(c == 0 ? 0 : 10, 0, 0, 0);
            Grid.SetColumn(text, c);
            grid.Children.Add(text);
        }
        return new Border { Child = grid, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 8, 0, 8) };
    }
}

/// <summary>A figure with its title above and a line of explanation below.</summary>
public sealed class Stat : UserControl
{
    readonly TextBlock _value, _line;

    public Stat(string title, double size)
    {
        _value = Kit.T("", size, bold: true);
        _line = Kit.T("", 12.5, Kit.Dim, wrap: true);
        Content = Kit.Stack(6, Kit.T(title, 12.5, Kit.Dim), _value, _line);
    }

    public void Set(string value, string line)
    {
        _value.Text = value;
        _line.Text = line;
    }
}
