using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Shorthand.Ui;

/// <summary>Small owned windows that ask or tell one thing, in Kit's look.</summary>
public static class Dialog
{
    /// <summary>True when the user chose the OK button.</summary>
    public static bool Confirm(Window? owner, string title, string text, string ok) =>
        Show(owner, title, Kit.T(text, 13, Kit.Dim, wrap: true), ok, "Cancel");

    /// <summary>The text entered, or null when cancelled.</summary>
    public static string? Ask(Window? owner, string title, string label, string initial, string ok)
    {
        var box = Kit.Input();
        box.Text = initial;
        var body = Kit.Stack(0, Kit.Label(label), box);
        body.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return Show(owner, title, body, ok, "Cancel") ? box.Text.Trim() : null;
    }

    public static void Inform(Window? owner, string title, string text) =>
        Show(owner, title, Kit.T(text, 13, Kit.Dim, wrap: true), "OK", null);

    static bool Show(Window? owner, string title, UIElement body, string ok, string? cancel)
    {
        var window = new Window
        {
            Title = "Shorthand",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = Kit.Bg,
            FontFamily = new FontFamily("Segoe UI"),
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        if (owner is { IsVisible: true }) window.Owner = owner;
        var yes = Kit.Primary(ok, () => window.DialogResult = true);
        yes.IsDefault = true;
        var buttons = Kit.Inline(10, cancel is null ? [yes] : [Kit.Ghost(cancel, () => window.DialogResult = false), yes]);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        window.Content = new Border { Padding = new Thickness(24), Child = Kit.Stack(16, Kit.T(title, 16, bold: true, wrap: true), body, buttons) };
        window.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) window.Close(); };
        window.SourceInitialized += (_, _) => MainWindow.TitleBar(window);
        return window.ShowDialog() == true;
    }
}
