using System.Windows;

namespace Shorthand.Ui;

/// <summary>The About page's account of what Shorthand does with typing, and where it cannot work.</summary>
public static class Privacy
{
    public static UIElement Body() => Kit.Stack(8,
        Kit.T("To notice an abbreviation, Shorthand keeps only the last few characters typed, in memory. They are forgotten on a mouse click or when another window comes to the front, and they are never written to disk or sent anywhere.", 13, Kit.Dim, wrap: true),
        Kit.T("In the excluded programs nothing typed is looked at at all.", 13, Kit.Dim, wrap: true),
        Kit.T("The log records when Shorthand starts, its licence checks and the type of any error; never what was typed or the text of a snippet.", 13, Kit.Dim, wrap: true));

    public static readonly string[] Limits =
    [
        "Windows that run as administrator, unless Shorthand runs as administrator too.",
        "The Windows sign-in screen and the prompts that ask for permission to make changes (UAC).",
        "The programs on the Excluded apps page.",
        "Programs that read the keyboard directly, such as some games and remote-desktop windows.",
    ];
}
