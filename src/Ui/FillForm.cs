/*
 * Builds a window that asks for a snippet's fill-in fields, with one input per field of the
 * request, and returns what was typed. Each field gets a control (a dropdown for choices, a
 * checkbox for optional parts, a text box otherwise) and a closure that reads that control's
 * current value. Finish runs those closures into Values, keyed by each field's Key, and then
 * closes the window. Values stays null when the window closes any other way, such as Cancel or
 * Esc.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Shorthand.Core;

namespace Shorthand.Ui;

/// <summary>The small form that asks for fill-in fields before insertion.</summary>
public sealed class FillForm : Window
{
    /// <summary>
    /// Keeps the order of request.Fields, and each closure is read only when Finish runs, so it
    /// captures the value at insertion time.
    /// </summary>
    private readonly List<(Field Field, Func<string> Read)> _inputs = new();

    public Dictionary<string, string>? Values { get; private set; }

    public FillForm(FormRequest request)
    {
        Title = "Shorthand";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height;
        Width = 480;
        // The height cap is the work area minus 80, but never below 400. A 1040-pixel work area
        // gives 960, and a 300-pixel one gives 400.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 80);
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        var stack = new StackPanel();
        FrameworkElement? first = null;
        // Set when any field is multi-line. It decides whether Insert is the default button and
        // which key hint is shown.
        var hasLines = false;

        foreach (var f in request.Fields)
        {
            FrameworkElement input;
            Func<string> read;
            switch (f.Kind)
            {
                case FieldKind.Choice:
                    var drop = new Dropdown { HorizontalAlignment = HorizontalAlignment.Stretch };
                    drop.SetItems(f.Options.Select(o => (o, (object)o)), f.Default);
                    input = drop;
                    // A dropdown value that is not a string reads as an empty string.
                    read = () => drop.Value as string ?? "";
                    break;
                case FieldKind.Optional:
                    var check = Kit.Check("Include: " + f.Name, true);
                    input = check;
                    // Optional fields start checked and yield "1" when included and "" when not.
                    read = () => check.IsChecked == true ? "1" : "";
                    break;
                default:
                    var box = Kit.Input(double.NaN, f.Kind == FieldKind.Lines);
                    box.Text = f.Default;
                    if (f.Kind == FieldKind.Lines)
                    {
                        box.Height = 96;
                        hasLines = true;
                    }

                    input = box;
                    read = () => box.Text;
                    break;
            }

            // Optional fields carry their name in the checkbox caption, so they get no separate
            // label.
            if (f.Kind != FieldKind.Optional)
                stack.Children.Add(Kit.Label(f.Name));
            input.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(input);
            _inputs.Add((f, read));
            // Remembers the first field's control so it can take focus once the window has loaded.
            first ??= input;
        }

        var cancel = Kit.Ghost("Cancel", null);
        cancel.IsCancel = true;
        // Insert is the default button only when no field is multi-line. Otherwise Ctrl+Enter,
        // handled below, is the keyboard way to insert.
        var insert = new Button { Content = "Insert", Margin = new Thickness(10, 0, 0, 0), IsDefault = !hasLines };
        insert.Click += (_, _) => Finish();

        var buttons = Kit.Inline(0, cancel, insert);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        var hint = Kit.T(hasLines ? "Ctrl+Enter inserts, Esc cancels." : "Enter inserts, Esc cancels.",
            12, Kit.Faint);

        var foot = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        hint.VerticalAlignment = VerticalAlignment.Center;
        foot.Children.Add(hint);

        var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520 };

        Content = new Border
        {
            Background = Kit.Bg,
            Padding = new Thickness(24),
            Child = Kit.Stack(14,
                Kit.T(request.SnippetName, 17, null, true, true),
                scroll,
                foot),
        };

        // Enter inserts; Ctrl+Enter inserts too (needed for multi-line fields).
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Return) return;
            var inMultiline = Keyboard.FocusedElement is TextBox tb && tb.AcceptsReturn;
            // Modifiers must match exactly. Ctrl+Enter always finishes. Plain Enter finishes only
            // when focus is not in a text box that accepts returns, so it can still add a line
            // break there. Ctrl+Shift+Enter does neither.
            if (Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control ||
                (Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None && !inMultiline))
            {
                // Marks the key handled so that no other element acts on the same Enter.
                e.Handled = true;
                Finish();
            }
        };

        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
        Loaded += (_, _) =>
        {
            Front.Take(this);
            first?.Focus();
            // Selects any default text so that typing replaces it.
            if (first is TextBox t) t.SelectAll();
        };

        // If the icon fails to load, the window simply opens without it.
        try
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/shorthand.ico"));
        }
        catch
        {
        }
    }

    private void Finish()
    {
        // ToDictionary throws if two fields share a Key.
        Values = _inputs.ToDictionary(i => i.Field.Key, i => i.Read());
        Close();
    }
}
