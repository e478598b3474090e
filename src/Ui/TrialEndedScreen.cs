using System.IO;
using System.Windows;
using System.Windows.Controls;
using Shorthand.Core;

namespace Shorthand.Ui;

/// <summary>
/// What the main window holds when there is no licence to run on: the state, the Licence page for
/// entering or buying a key, and the export that stays open after the trial.
/// </summary>
public sealed class TrialEndedScreen : UserControl
{
    readonly TextBlock _state = Kit.T("", 22, Kit.Watch, bold: true);
    readonly TextBlock _exported = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly LicencePage _licence = new();

    public TrialEndedScreen()
    {
        var name = Kit.T("Shorthand", 20, bold: true);
        var export = Kit.Ghost("Export my snippets…", Export);
        export.HorizontalAlignment = HorizontalAlignment.Left;
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                MaxWidth = 860,
                Padding = new Thickness(32, 28, 32, 28),
                Child = Kit.Stack(16,
                    Kit.Inline(12, MainWindow.Logo(36), name),
                    Kit.Card(Kit.Stack(8, _state,
                        Kit.T("Shorthand is not watching the keyboard, so abbreviations do not expand. Your snippets are kept, and they work again as soon as a licence key is entered.", 13, Kit.Dim, wrap: true),
                        export, _exported)),
                    _licence),
            },
        };
    }

    /// <summary>Bring the state up to date; the Licence page follows Licensing.Changed itself.</summary>
    public void Render() => _state.Text = Licensing.ShortLabel(Licensing.Status);

    void Export()
    {
        var file = Kit.AskSaveFile("Shorthand snippets.shorthand", Portability.FileFilter, ".shorthand");
        if (file == null) return;
        try
        {
            _exported.Text = Fmt.Count(Portability.Export(App.Data, file), "snippet", "snippets") + " saved to " + file + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _exported.Text = "The file could not be saved: " + ex.Message;
        }
    }
}
