/*
 * Shows a borderless, always-on-top popup for finding a snippet by space-separated terms and
 * inserting it into a given target window. Open records the target, takes a fresh snapshot of the
 * snippets, resets the query, positions the popup and shows it. Each edit to the query reruns
 * Filter, which rebuilds at most 40 ranked rows. Enter or a double-click goes through Choose,
 * which returns focus to the target, hides the popup and requests insertion. Esc and clicking away
 * only hide it. The window is hidden rather than closed, so one instance is reused across opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Shorthand.Ui;

/// <summary>The search box for finding a snippet and inserting it.</summary>
public sealed class SearchPopup : Window
{
    private readonly TextBox _query;
    private readonly ListBox _list = new() { MaxHeight = 380 };
    private readonly TextBlock _empty = Kit.T("", 12.5, Kit.Faint);
    /// <summary>
    /// Snapshot taken by the last Open. Filter searches only this list, so snippets changed while
    /// the popup is open show up only on the next Open.
    /// </summary>
    private List<Core.Snippet> _all = new();
    /// <summary>
    /// Handle passed to Open. Focus is given back to it on Esc or a choice, and it is the
    /// destination for the insertion.
    /// </summary>
    private nint _target;
    private bool _opening;   // guard: the window briefly deactivates while taking focus

    public SearchPopup()
    {
        _query = Kit.Input();

        Title = "Shorthand search";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;      // shape comes from the inner border
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 620;
        SizeToContent = SizeToContent.Height;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        _query.FontSize = 16;
        _query.Padding = new Thickness(4, 5, 4, 5);

        _empty.Margin = new Thickness(6, 10, 6, 2);
        _list.Margin = new Thickness(0, 8, 0, 0);

        var hint = Kit.T("Enter inserts  ·  ↑ ↓ choose  ·  Esc closes", 11.5, Kit.Faint);
        hint.Margin = new Thickness(6, 10, 0, 0);

        Content = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(14),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.35 },
            Child = Kit.Stack(0, _query, _empty, _list, hint),
        };

        _query.TextChanged += (_, _) => Filter();
        // A window that takes activation focuses nothing by itself; put the caret
        // in the query box every time it opens.
        Activated += (_, _) => Keyboard.Focus(_query);
        PreviewKeyDown += OnKey;
        _list.MouseDoubleClick += (_, _) => Choose();

        // Clicking away closes it. But never while we are still taking focus over.
        Deactivated += (_, _) =>
        {
            // Hides only while visible and not in the middle of Open, because taking focus can
            // briefly deactivate the window.
            if (IsVisible && !_opening) Hide();
        };
    }

    public void Open(nint target)
    {
        _target = target;
        _all = App.Data.Snippets();
        // Clearing the text raises TextChanged only if it was non-empty, so Filter is also called
        // directly to rebuild the list either way.
        _query.Text = "";
        Filter();

        // Open in the middle of the screen, closer to the top than the bottom.
        var wa = SystemParameters.WorkArea;
        // Centres the popup horizontally and places its top 22% of the way down. For example, a
        // 1920×1040 work area gives Left 650 and Top 228.8.
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + wa.Height * 0.22;

        // The flag stays set until the deferred step below runs at ApplicationIdle, after showing
        // and taking the foreground are done.
        _opening = true;
        Show();
        Front.Take(this);
        Dispatcher.BeginInvoke(() =>
        {
            Activate();
            Keyboard.Focus(_query);
            _opening = false;
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void Filter()
    {
        // An empty query gives zero terms, so every snippet matches and all of them rank 2, which
        // leaves them sorted by name alone.
        var terms = _query.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Every term must appear, ignoring case, in the name, the abbreviation or the plain
        // content. Ranking uses only the first term. With "sig", a snippet named "Signature" ranks
        // 0, an abbreviation "esig" ranks 1, and a match only in the content ranks 2.
        var rows = _all
            .Select(s => (Snippet: s, Plain: s.PlainContent))
            .Where(x => terms.All(t =>
                x.Snippet.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase) ||
                x.Snippet.Abbr.Contains(t, StringComparison.CurrentCultureIgnoreCase) ||
                x.Plain.Contains(t, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(x => terms.Length > 0 && x.Snippet.Name.StartsWith(terms[0], StringComparison.CurrentCultureIgnoreCase) ? 0
                       : terms.Length > 0 && (x.Snippet.Name.Contains(terms[0], StringComparison.CurrentCultureIgnoreCase) ||
                                              x.Snippet.Abbr.Contains(terms[0], StringComparison.CurrentCultureIgnoreCase)) ? 1 : 2)
            .ThenBy(x => x.Snippet.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(40)
            .ToList();

        _list.Items.Clear();
        foreach (var (snippet, plain) in rows)
        {
            _list.Items.Add(new ListBoxItem
            {
                Content = SnippetRow.Build(snippet, plain),
                Tag = snippet,
            });
        }

        // Preselects the top row so Enter works straight away.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;

        // Tells an empty library apart from a query with no matches. Otherwise the text is empty,
        // which collapses the message.
        _empty.Text = _all.Count == 0
            ? "There are no snippets yet."
            : rows.Count == 0 ? "No snippet matches." : "";
        _empty.Visibility = _empty.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _list.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Front.GiveBack(_target);
                Hide();
                break;
            case Key.Return:
                e.Handled = true;
                Choose();
                break;
            case Key.Down:
            case Key.Up:
                e.Handled = true;
                if (_list.Items.Count > 0)
                {
                    // Clamped to the list. Up on the first row stays at 0, and from no selection
                    // (-1) either arrow lands on 0.
                    var i = Math.Clamp(_list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _list.Items.Count - 1);
                    _list.SelectedIndex = i;
                    _list.ScrollIntoView(_list.Items[i]);
                }

                break;
        }
    }

    private void Choose()
    {
        // With nothing selected, Enter or a double-click does nothing and the popup stays open.
        if (_list.SelectedItem is not ListBoxItem { Tag: Core.Snippet s }) return;

        // Focus goes back to the target first, then the popup hides, then insertion is requested
        // with the snippet's Id and the same handle.
        Front.GiveBack(_target);
        Hide();
        App.Engine.RequestInsert(s.Id, _target);
    }
}

/// <summary>How a snippet looks as a row in a list.</summary>
public static class SnippetRow
{
    /// <summary>
    /// Callers can pass PlainContent when they already have it, as Filter does, so it is not
    /// computed twice. A dimmed row is drawn at half opacity.
    /// </summary>
    public static UIElement Build(Core.Snippet s, string? plain = null, bool dim = false)
    {
        plain ??= s.PlainContent;
        // Keeps the preview on one line. Carriage returns are dropped and line feeds become
        // spaces, so "a\r\nb" becomes "a b".
        var p = plain.Replace("\r", "").Replace('\n', ' ');
        // Anything over 90 characters is cut to the first 90 plus an ellipsis, 91 in all.
        if (p.Length > 90) p = p[..90] + "…";

        var abbr = Kit.T(s.Abbr.Length > 0 ? s.Abbr : "no abbreviation", 12.5,
            s.Abbr.Length > 0 ? Kit.Accent : Kit.Faint, s.Abbr.Length > 0);
        abbr.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(abbr, Dock.Right);

        var head = new DockPanel();
        // The abbreviation is added first and docked right, so the name, as the last child, takes
        // the remaining width.
        head.Children.Add(abbr);
        head.Children.Add(Kit.T(s.Name.Length > 0 ? s.Name : "(no name)", 13, s.Name.Length > 0 ? Kit.Fg : Kit.Faint));

        var stack = Kit.Stack(2, head, Kit.T(p, 12, Kit.Dim));
        stack.Margin = new Thickness(10, 7, 10, 7);
        if (dim) stack.Opacity = 0.5;
        return stack;
    }
}
