/*
 * Edits the snippets that App.Data stores, on a page with three columns: groups, a filtered list
 * of snippets, and a form for the selected snippet. Reload reads groups and snippets from storage
 * and rebuilds both lists. BuildSnippetList then filters the list and picks a row, and Load copies
 * that snippet into the form. Each edit in the form goes through Changed, which refreshes the
 * warnings and preview through Reflect and restarts a timer whose tick calls Flush to save. The
 * _loading flag mutes the control events that code raises while it fills controls, and most
 * actions call Flush first so pending edits are written before the open snippet is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Shorthand.Core;
using Trigger = Shorthand.Core.Trigger;

namespace Shorthand.Ui;

/// <summary>
/// The main page of Shorthand. Groups are listed on the left and their snippets in the middle.
/// The selected snippet is edited on the right. Under the form, warnings about the
/// abbreviation, a preview and notes on how the text is inserted follow every change.
/// </summary>
public sealed class SnippetsPage : PageBase
{
    public override string Title => "Snippets";
    public override bool Fills => true;

    /// <summary>
    /// When the group no longer exists after a reload, Reload sets this back to 0, the "All
    /// snippets" row.
    /// </summary>
    private long _groupId;                    // 0 = show every group
    /// <summary>
    /// The snippet open in the editor, or null when none is selected. Flush writes the form into
    /// this same object, so the list row whose Tag is this object sees the changes too.
    /// </summary>
    private Snippet _cur;
    /// <summary>
    /// True while code sets selections or control values, so SelectionChanged, SwitchMode and
    /// Changed ignore the events those assignments raise.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by Changed. Flush, Load and the delete actions clear it, and Flush saves only while it
    /// is set.
    /// </summary>
    private bool _dirty;

    private readonly ListBox _groupList = new();
    private readonly ListBox _snippetList = new();
    private readonly TextBox _search = Kit.Input(double.NaN);
    private readonly TextBlock _searchHint = Kit.T("Search names, abbreviations and text", 12.5, Kit.Faint);
    private readonly TextBlock _listEmpty = Kit.T("", 12.5, Kit.Faint, wrap: true);
    private readonly CheckBox _groupOn = Kit.Check("Group is on");
    private readonly TextBlock _groupTitle = Kit.T("", 14, bold: true);

    private readonly TextBox _name = Kit.Input(double.NaN);
    private readonly TextBox _abbr = Kit.Input(double.NaN);
    private readonly TextBox _plain = Kit.Input(double.NaN, lines: true);
    private readonly TextBox _apps = Kit.Input(double.NaN, lines: true);
    private readonly RichTextBox _rich = RichEdit.NewBox();
    private readonly Dropdown _group = new();
    private readonly StackPanel _warnings = new();

    /// <summary>
    /// Pill reads back the integer Tag of the checked RadioButton in these rows.
    /// </summary>
    private readonly StackPanel _triggerPills, _scopePills, _modePills, _formatBar, _appsPanel;
    private readonly CheckBox _keep = Kit.Check("Keep the space or punctuation mark after the text");
    private readonly CheckBox _caseSens = Kit.Check("Case-sensitive: the abbreviation must be typed exactly as written");
    private readonly CheckBox _matchCase = Kit.Check("Match my capitalisation (;ty → thank you, ;Ty → Thank you, ;TY → THANK YOU)");
    private readonly CheckBox _literal = Kit.Check("Insert exactly as written (braces are not placeholders)");
    private readonly CheckBox _enabled = Kit.Check("This snippet is on");

    private readonly Border _previewHost = new();    // shows the text the way the tool types it
    private readonly TextBlock _previewNote = Kit.T("", 12, Kit.Faint, wrap: true);
    private readonly TextBlock _saved = Kit.T("", 12, Kit.Faint);
    private readonly ScrollViewer _editor;
    private readonly Border _nothing;
    /// <summary>
    /// Changed restarts this timer on every edit. For example, five keystrokes 100 ms apart lead to
    /// a single save, 350 ms after the fifth.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>
    /// These are snapshots taken by Reload. Filtering, counts, abbreviation checks and Lookup all
    /// use them until the next Reload.
    /// </summary>
    private List<Group> _groups = [];
    private List<Snippet> _snippets = [];

    /// <summary>
    /// Builds the three columns and connects every editor control to Changed. It ends with
    /// Reload(null), so the lists are filled with no snippet open.
    /// </summary>
    public SnippetsPage()
    {
        var more = Kit.Ghost("More ▾", null);
        // Entries labelled "-" are given an empty action, so picking one does nothing.
        more.Click += (_, _) => Kit.Menu(more, [
            ("Rename this group…", RenameGroup),
            ("Delete this group…", DeleteGroup),
            ("-", () => { }),
            ("Export this group…", () => Export(false)),
            ("Export everything…", () => Export(true)),
            ("-", () => { }),
            ("Import a Shorthand file…", Import),
            ("Import from CSV…", ImportCsv)], 210);
        var groupCommands = Kit.Wrap(8,
            Kit.Ghost("New group", NewGroup),
            more);
        groupCommands.Margin = new(0, 10, -8, -8);

        var groupPane = new DockPanel();
        var groupsLabel = Kit.Caption("Groups");
        DockPanel.SetDock(groupsLabel, Dock.Top);
        DockPanel.SetDock(groupCommands, Dock.Bottom);
        groupPane.Children.Add(groupsLabel);
        groupPane.Children.Add(groupCommands);
        groupPane.Children.Add(_groupList);
        _groupList.SelectionChanged += (_, _) =>
        {
            // Selections made while Reload fills the list are ignored. Only rows tagged with a
            // long id switch the group, and BuildSnippetList(null) then opens no snippet.
            if (!_loading && _groupList.SelectedItem is ListBoxItem { Tag: long id })
            {
                _groupId = id;
                BuildSnippetList(null);
            }
        };

        var search = new Grid();
        // The hint shares the search box's Grid cell and lets clicks through, so it works as
        // placeholder text that is hidden once anything is typed.
        _searchHint.IsHitTestVisible = false;
        _searchHint.Margin = new(9, 0, 0, 0);
        _searchHint.VerticalAlignment = VerticalAlignment.Center;
        search.Children.Add(_search);
        search.Children.Add(_searchHint);
        // Each keystroke filters the list again and passes the open snippet's id so it stays
        // selected. If it no longer matches, nothing is selected and the editor closes.
        _search.TextChanged += (_, _) => { _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; BuildSnippetList(_cur?.Id); };

        var add = Kit.Primary("New snippet", () => New(""));
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        var top = new DockPanel { Margin = new(0, 0, 0, 10) };
        DockPanel.SetDock(_groupOn, Dock.Right);
        _groupOn.Margin = new(8, 0, 0, 0);
        top.Children.Add(_groupOn);
        top.Children.Add(_groupTitle);
        _groupOn.Click += (_, _) => ToggleGroup();

        var searchStack = Kit.Stack(10, top, search);
        ((FrameworkElement)searchStack.Children[1]).SetValue(MarginProperty, new Thickness(0));
        var snippetPane = new DockPanel();
        DockPanel.SetDock(searchStack, Dock.Top);
        add.Margin = new(0, 10, 0, 0);
        DockPanel.SetDock(add, Dock.Bottom);
        _listEmpty.Margin = new(4, 12, 4, 0);
        // DockPanel fills the remaining space with its last child, so the Top and Bottom parts are
        // added before _snippetList.
        DockPanel.SetDock(_listEmpty, Dock.Top);
        _snippetList.Margin = new(0, 8, 0, 0);
        snippetPane.Children.Add(searchStack);
        snippetPane.Children.Add(add);
        snippetPane.Children.Add(_listEmpty);
        snippetPane.Children.Add(_snippetList);
        _snippetList.SelectionChanged += (_, _) =>
        {
            // Clicking another snippet first saves pending edits on the current one, then loads
            // the new row. A cleared selection loads null and shows the empty-state card.
            if (_loading) return;
            Flush();
            Load(_snippetList.SelectedItem is ListBoxItem { Tag: Snippet s } ? s : null);
        };

        // the editor
        _triggerPills = Kit.Pills([("After a space or punctuation", 1), ("Immediately", 0)], 1, _ => Changed());
        // Gather casts these integers straight to Trigger and Scope, and Load sets the pills from
        // those enums, so each number must equal the matching enum value.
        _scopePills = Kit.Pills([("Everywhere", 0), ("Only in these apps", 1), ("Everywhere except these", 2)], 0, _ => Changed());
        // The mode row calls SwitchMode rather than Changed, because the text must be converted
        // between the plain box and the rich document.
        _modePills = Kit.Pills([("Plain text", 0), ("Formatted text", 1)], 0, SwitchMode);
        _formatBar = Kit.Inline(0,
            Tool("B", "Bold (Ctrl+B)", () => EditingCommands.ToggleBold.Execute(null, _rich), weight: FontWeights.Bold),
            Tool("I", "Italic (Ctrl+I)", () => EditingCommands.ToggleItalic.Execute(null, _rich), style: FontStyles.Italic),
            Tool("U", "Underline (Ctrl+U)", () => EditingCommands.ToggleUnderline.Execute(null, _rich)),
            Tool("•  List", "Bulleted list", () => EditingCommands.ToggleBullets.Execute(null, _rich)),
            Tool("1.  List", "Numbered list", () => EditingCommands.ToggleNumbering.Execute(null, _rich)),
            Tool("Link…", "Turn the selected text into a link", AddLink));
        _formatBar.Margin = new(0, 0, 0, 8);

        var insert = Kit.Ghost("Insert placeholder ▾", null);
        // Each entry inserts its placeholder at the caret through Put, replacing any selected
        // text.
        insert.Click += (_, _) => Kit.Menu(insert, [
            ("Today's date", () => Put("{date}")),
            ("Date, written out", () => Put("{date:d MMMM yyyy}")),
            ("Date a week from today", () => Put("{date today + 7 days:d MMMM yyyy}")),
            ("Next Monday", () => Put("{date next monday:dddd, d MMMM}")),
            ("Time now", () => Put("{time:HH:mm}")),
            ("-", () => { }),
            ("What is on the clipboard", () => Put("{clipboard}")),
            ("Where the cursor ends up", () => Put("{cursor}")),
            ("-", () => { }),
            ("Fill-in: text box", () => Put("{name}")),
            ("Fill-in: multi-line box", () => Put("{notes:lines}")),
            ("Fill-in: drop-down choice", () => Put("{size:choice=Small|Medium|Large}")),
            ("Fill-in: optional section", () => Put("{optional:Include this}text{/optional}")),
            ("-", () => { }),
            ("Another snippet…", () => PickNested(insert)),
            ("Key press: Tab", () => Put("{key:tab}")),
            ("Key press: Enter", () => Put("{key:enter}")),
            ("Short pause", () => Put("{wait:300}"))], 230);
        var textHeader = new DockPanel();
        DockPanel.SetDock(insert, Dock.Right);
        textHeader.Children.Add(insert);
        textHeader.Children.Add(_modePills);
        _plain.MinHeight = 150; _plain.MaxHeight = 320;
        _rich.MinHeight = 150; _rich.MaxHeight = 320;
        var textStack = Kit.Stack(10, textHeader, _formatBar, _plain, _rich,
            Kit.T("Placeholders are written in braces, like {date} or {name}. Write \\{ for an ordinary brace.", 12, Kit.Faint, wrap: true),
            _literal);

        _apps.Height = 64;
        var addApp = Kit.Ghost("Add a running app ▾", null);
        addApp.Click += (_, _) => Kit.Menu(addApp, Front.RunningApps().Select(a => new ValueTuple<string, Action>(a, () =>
        {
            // Adds the chosen app on a new line unless SplitApps already lists it. The outer Trim
            // removes the leading newline when the box was empty, so "" + "\n" + "chrome.exe"
            // becomes "chrome.exe".
            if (!Snippet.SplitApps(_apps.Text).Contains(a)) _apps.Text = (_apps.Text.TrimEnd() + "\n" + a).Trim();
        })), 200);
        addApp.HorizontalAlignment = HorizontalAlignment.Left;
        _appsPanel = Kit.Stack(8,
            Kit.T("Program file names, one per line, for example chrome.exe", 12, Kit.Faint), _apps, addApp);

        var delete = Kit.Ghost("Delete", Delete);
        var duplicate = Kit.Ghost("Duplicate", Duplicate);
        var footer = new DockPanel();
        var savedHolder = Kit.Inline(8, _saved, duplicate, delete);
        DockPanel.SetDock(savedHolder, Dock.Right);
        footer.Children.Add(savedHolder);
        footer.Children.Add(_enabled);

        _group.HorizontalAlignment = HorizontalAlignment.Stretch;
        var head = Kit.Row(14, [1.4, 1, 1],
            Kit.Stack(0, Kit.Label("Name"), _name),
            Kit.Stack(0, Kit.Label("Abbreviation"), _abbr),
            Kit.Stack(0, Kit.Label("Group"), _group));
        _previewHost.Background = Kit.Panel2;
        _previewHost.CornerRadius = new(8);
        _previewHost.Padding = new(14, 12, 14, 12);

        var editor = Kit.Stack(14,
            Kit.Card(Kit.Stack(12, head, _warnings, footer), 16),
            Kit.Titled("Text", textStack),
            Kit.Titled("Preview", Kit.Stack(8, _previewHost, _previewNote)),
            Kit.Titled("When it expands", Kit.Stack(8, _triggerPills, _keep, _caseSens, _matchCase)),
            Kit.Titled("Where it works", Kit.Stack(10, _scopePills, _appsPanel)));
        _editor = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Child = editor, Padding = new(0, 0, 12, 10) } };
        _nothing = Kit.Card(Kit.Stack(6,
            Kit.T("No snippet selected", 15, bold: true),
            Kit.T("Choose a snippet on the left, or make a new one. An abbreviation such as ;addr typed in any program is replaced by the text you save here.", 13, Kit.Dim, wrap: true)), 20);
        _nothing.VerticalAlignment = VerticalAlignment.Top;

        // saving waits a moment after the last keystroke, so typing is not held up by
        // a database write on every key
        foreach (var box in new[] { _name, _abbr, _plain, _apps })
            box.TextChanged += (_, _) => Changed();
        // Rich text edits and formatting commands both reach Changed through this event.
        _rich.TextChanged += (_, _) => Changed();
        foreach (var tick in new[] { _keep, _caseSens, _matchCase, _literal, _enabled })
            tick.Click += (_, _) => Changed();
        _group.Changed += Changed;
        // Flush stops the timer itself, so each burst of edits causes one tick.
        _saveTimer.Tick += (_, _) => Flush();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(196) });
        grid.ColumnDefinitions.Add(new() { Width = new(300) });
        grid.ColumnDefinitions.Add(new());

        var left = Kit.Card(groupPane, 14);
        var middle = Kit.Card(snippetPane, 14);
        middle.Margin = new(14, 0, 14, 0);
        var inner = new Grid();
        // _nothing and _editor share one grid cell, and Load makes exactly one of them visible.
        inner.Children.Add(_nothing);
        inner.Children.Add(_editor);
        Grid.SetColumn(middle, 1);
        Grid.SetColumn(inner, 2);
        grid.Children.Add(left);
        grid.Children.Add(middle);
        grid.Children.Add(inner);
        Content = grid;

        Reload(null);
        // Leaving the page writes any edit that is still waiting for the timer.
        Unloaded += (_, _) => Flush();
    }

    /// <summary>
    /// Reads storage again each time the page is shown, and keeps the open snippet selected if it
    /// still exists.
    /// </summary>
    public override void Shown() => Reload(_cur?.Id);

    private Window Win => Window.GetWindow(this);

    /// <summary>
    /// Rebuilds everything from storage: the group list with counts, the group dropdown, and then
    /// the snippet list, which selects select when that snippet is listed.
    /// </summary>
    public void Reload(long? select)
    {
        // Without this Flush, unsaved edits in _cur would be lost when the stored copies replace
        // the in-memory lists.
        Flush();
        _groups = App.Data.Groups();
        _snippets = App.Data.Snippets();
        // A shown group that has been deleted falls back to "All snippets".
        if (_groupId != 0 && _groups.All(g => g.Id != _groupId)) _groupId = 0;

        // Setting SelectedItem while rows are added raises SelectionChanged, and _loading stops
        // that from rebuilding the snippet list for each row.
        _loading = true;
        _groupList.Items.Clear();
        void AddGroup(long id, string name, int count, bool on)
        {
            var row = new DockPanel { Margin = new(10, 7, 10, 7) };
            var n = Kit.T(count.ToString(), 12, Kit.Faint);
            n.Margin = new(8, 0, 0, 0);
            DockPanel.SetDock(n, Dock.Right);
            row.Children.Add(n);
            // Turned-off groups are labelled "(off)" and drawn in the faint colour.
            row.Children.Add(Kit.T(on ? name : name + "  (off)", 13, on ? Kit.Fg : Kit.Faint));
            var item = new ListBoxItem { Content = row, Tag = id };
            _groupList.Items.Add(item);
            if (id == _groupId) _groupList.SelectedItem = item;
        }
        // Id 0 stands for every group, and its count is the total of all loaded snippets.
        AddGroup(0, "All snippets", _snippets.Count, true);
        foreach (var g in _groups) AddGroup(g.Id, g.Name, _snippets.Count(s => s.GroupId == g.Id), g.Enabled);
        _loading = false;

        // The dropdown offers each group with its id as the value, and the open snippet's group is
        // preselected.
        _group.SetItems(_groups.Select(g => (g.Name, (object)g.Id)), _cur?.GroupId);
        BuildSnippetList(select);
    }

    /// <summary>
    /// Refills the middle list for the shown group and the search text, selects the row whose id is
    /// select, and loads that snippet, or none, into the editor.
    /// </summary>
    private void BuildSnippetList(long? select)
    {
        // Pending edits are saved before Load replaces or refills the open snippet below.
        Flush();
        // current is null under "All snippets", which hides the group's on/off checkbox.
        var current = _groups.FirstOrDefault(g => g.Id == _groupId);
        _groupTitle.Text = current?.Name ?? "All snippets";
        _groupOn.Visibility = current == null ? Visibility.Collapsed : Visibility.Visible;
        _groupOn.IsChecked = current?.Enabled ?? true;

        // The search text is split on spaces, and every term must appear somewhere in the name,
        // abbreviation or plain text, ignoring case. For example, "addr home" lists a snippet
        // whose abbreviation holds "addr" and whose text holds "home".
        var terms = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Snippets in turned-off groups are drawn as off, just like snippets that are off
        // themselves.
        var off = _groups.Where(g => !g.Enabled).Select(g => g.Id).ToHashSet();
        _loading = true;
        _snippetList.Items.Clear();
        ListBoxItem pick = null;
        foreach (var s in _snippets)
        {
            // While searching, the group filter is skipped and results come from every group,
            // which is why the title changes to "Search results".
            if (terms.Length == 0 && _groupId != 0 && s.GroupId != _groupId) continue;
            var plain = s.PlainContent;
            if (!terms.All(t => s.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase)
                || s.Abbr.Contains(t, StringComparison.CurrentCultureIgnoreCase)
                || plain.Contains(t, StringComparison.CurrentCultureIgnoreCase))) continue;
            var item = new ListBoxItem
            {
                Content = SnippetRow.Build(s, plain, !s.Enabled || off.Contains(s.GroupId)),
                Tag = s,
            };
            _snippetList.Items.Add(item);
            if (s.Id == select) pick = item;
        }
        // pick stays null when select is null or filtered out, which clears the selection.
        _snippetList.SelectedItem = pick;
        _loading = false;
        _listEmpty.Text = _snippetList.Items.Count > 0 ? ""
            : terms.Length > 0 ? "No snippet matches the search." : "This group has no snippets yet.";
        _listEmpty.Visibility = _listEmpty.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (terms.Length > 0) _groupTitle.Text = "Search results";
        if (pick != null) _snippetList.ScrollIntoView(pick);

        // Loading a null pick closes the editor, so the form never shows a snippet that is not
        // selected in the list.
        Load(pick?.Tag as Snippet);
    }

    private void Load(Snippet s)
    {
        // Copies every field of s into the form under _loading, so no control event marks it
        // dirty. It then clears _dirty and the "Saved" label and calls Reflect once.
        _cur = s;
        _editor.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
        _nothing.Visibility = s == null ? Visibility.Visible : Visibility.Collapsed;
        if (s == null) return;

        _loading = true;
        _name.Text = s.Name;
        _abbr.Text = s.Abbr;
        _group.Value = s.GroupId;
        Kit.SetPill(_modePills, s.Rich ? 1 : 0);
        // Rich content is stored as JSON and parsed into the rich box, and the plain box is
        // emptied. For a plain snippet the rich document is left as it is, and Reflect hides it.
        if (s.Rich) { RichEdit.Write(_rich.Document, RichDoc.Parse(s.Content)); _plain.Text = ""; }
        else _plain.Text = s.Content;
        Kit.SetPill(_triggerPills, (int)s.Trigger);
        Kit.SetPill(_scopePills, (int)s.Scope);
        _keep.IsChecked = s.KeepDelimiter;
        _caseSens.IsChecked = s.CaseSensitive;
        _matchCase.IsChecked = s.MatchCase;
        _literal.IsChecked = s.Literal;
        _enabled.IsChecked = s.Enabled;
        // One app per line, which Gather reads back through SplitApps.
        _apps.Text = string.Join("\n", s.AppList);
        _saved.Text = "";
        _loading = false;
        _dirty = false;
        Reflect();
    }

    /// <summary>
    /// Returns the Tag of the checked radio button in a pill row. It returns 0 when none is checked
    /// or the tag is not an int.
    /// </summary>
    private static int Pill(Panel pills) =>
        pills.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag is int i ? i : 0;

    private void Gather(Snippet s)
    {
        // Copies the form into s without saving. Reflect uses it on a clone for the preview, and
        // Flush uses it on _cur just before saving.
        s.Name = _name.Text.Trim();
        s.Abbr = _abbr.Text.Trim();
        // The group changes only when the dropdown holds a long id; otherwise the snippet keeps
        // its group.
        if (_group.Value is long gid) s.GroupId = gid;
        s.Rich = Pill(_modePills) == 1;
        // Rich text is stored as the JSON of the document read from the box. In plain text,
        // Windows line endings become \n, so "a\r\nb" is stored as "a\nb".
        s.Content = s.Rich ? RichEdit.Read(_rich.Document).ToJson() : _plain.Text.Replace("\r\n", "\n");
        s.Trigger = (Trigger)Pill(_triggerPills);
        s.Scope = (Scope)Pill(_scopePills);
        s.KeepDelimiter = _keep.IsChecked == true;
        s.CaseSensitive = _caseSens.IsChecked == true;
        s.MatchCase = _matchCase.IsChecked == true;
        s.Literal = _literal.IsChecked == true;
        s.Enabled = _enabled.IsChecked == true;
        // App names are normalised through SplitApps and joined again with newlines.
        s.Apps = string.Join("\n", Snippet.SplitApps(_apps.Text));
    }

    private void Changed()
    {
        // Every user edit ends up here. Edits made while loading, or with no snippet open, are
        // ignored.
        if (_loading || _cur == null) return;
        _dirty = true;
        _saved.Text = "";
        Reflect();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Warnings, the preview and the explanation below track the form as it is filled in.</summary>
    private void Reflect()
    {
        // Gather runs on a clone, so the preview shows unsaved values without changing _cur before
        // Flush.
        if (_cur == null) return;
        var s = _cur.Clone();
        Gather(s);

        _plain.Visibility = s.Rich ? Visibility.Collapsed : Visibility.Visible;
        _rich.Visibility = _formatBar.Visibility = s.Rich ? Visibility.Visible : Visibility.Collapsed;
        _keep.Visibility = s.Trigger == Trigger.Delimiter ? Visibility.Visible : Visibility.Collapsed;
        // When "Match my capitalisation" is ticked, the case-sensitive box is disabled, but its
        // ticked state is still gathered and saved.
        _caseSens.IsEnabled = !s.MatchCase;
        _appsPanel.Visibility = s.Scope == Scope.Everywhere ? Visibility.Collapsed : Visibility.Visible;

        _warnings.Children.Clear();
        // The abbreviation is checked against the loaded snippets. Serious warnings get a warning
        // sign and the Watch colour; the others are dimmed.
        foreach (var w in AbbrCheck.Check(s, _snippets))
        {
            var line = Kit.T((w.Serious ? "⚠  " : "") + w.Text, 12.5,
                w.Serious ? Kit.Watch : Kit.Dim, wrap: true);
            line.Margin = new(0, 0, 0, 4);
            _warnings.Children.Add(line);
        }
        _warnings.Visibility = _warnings.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Lookup resolves nested snippets. Names that cannot be resolved are reported once each,
        // even if they appear more than once.
        var resolved = Renderer.Preview(s, Lookup, out var unresolved);
        _previewHost.Child = resolved.IsEmpty ? Kit.T("Nothing to insert yet.", 13, Kit.Faint) : RichEdit.Show(resolved, 13);
        var notes = new List<string>();
        foreach (var n in unresolved.Distinct()) notes.Add(n + " could not be worked out and will be inserted as written.");
        var asks = Renderer.Fields(s, Lookup);
        if (asks.Count > 0) notes.Add("A form asks for " + string.Join(", ", asks.Select(f => f.Name)) + " before this is inserted.");
        var text = s.PlainContent;
        // Rich snippets always count as pasted. For plain text, App.Engine.Pastes decides between
        // pasting and typing.
        var pasted = s.Rich || App.Engine.Pastes(text);
        notes.Add(pasted ? "Inserted by pasting; what was on the clipboard before is put back straight after." : "Short enough to be typed in directly.");
        _previewNote.Text = string.Join("\n", notes);
    }

    /// <summary>
    /// Finds a nested snippet for the preview. An exact abbreviation match wins; failing that, the
    /// first snippet whose abbreviation or name matches ignoring case is used. The open snippet is
    /// left out of both passes. For example, with ";Sig" listed before ";sig", looking up ";sig"
    /// returns the second one.
    /// </summary>
    private Snippet Lookup(string name) =>
        _snippets.FirstOrDefault(x => x.Abbr == name && x.Id != _cur?.Id)
        ?? _snippets.FirstOrDefault(x => x.Id != _cur?.Id && (x.Abbr.Equals(name, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));

    private void Flush()
    {
        // Stopping the timer first means a tick that is already due cannot save a second time.
        // With nothing pending, stopping the timer is all this call does.
        _saveTimer.Stop();
        if (!_dirty || _cur == null) return;
        _dirty = false;
        // The old group is kept so that a move to another group can be detected after Gather.
        var oldGroup = _cur.GroupId;
        Gather(_cur);
        App.Data.SaveSnippet(_cur);
        App.Engine.Reload();
        _saved.Text = "Saved";
        // only this row in the middle list is redrawn, not the whole list and group list
        foreach (ListBoxItem item in _snippetList.Items)
        {
            // Rows are matched by reference, because the Tag holds the same object as _cur.
            if (item.Tag == _cur)
            {
                var off = _groups.Where(g => !g.Enabled).Select(g => g.Id).ToHashSet();
                item.Content = SnippetRow.Build(_cur, null, !_cur.Enabled || off.Contains(_cur.GroupId));
            }
        }
        // A move changes the group counts and which rows belong in the list, so a full Reload is
        // queued on the dispatcher rather than run inside the current event.
        if (oldGroup != _cur.GroupId) Dispatcher.BeginInvoke(() => Reload(_cur?.Id));
    }

    private void Put(string text)
    {
        // In both modes the text replaces the selection and the caret ends up just after it. For
        // example, with the caret at 5, inserting "{date}" leaves the caret at 11.
        if (Pill(_modePills) == 1) { _rich.Selection.Text = text; _rich.Selection.Select(_rich.Selection.End, _rich.Selection.End); _rich.Focus(); }
        else
        {
            var at = _plain.SelectionStart;
            _plain.SelectedText = text;
            _plain.SelectionLength = 0;
            _plain.SelectionStart = at + text.Length;
            _plain.Focus();
        }
        Changed();
    }

    private void PickNested(UIElement anchor)
    {
        // Offers up to 60 other snippets that have an abbreviation; choosing one inserts
        // {snippet:abbr}.
        var others = _snippets.Where(x => x.Id != _cur?.Id && x.Abbr.Length > 0).Take(60).ToList();
        if (others.Count == 0) { Dialog.Inform(Win, "No other snippets", "There is no other snippet with an abbreviation to put inside this one yet."); return; }
        Kit.Menu(anchor, others.Select(x => new ValueTuple<string, Action>(x.Abbr + "   " + x.Name, () => Put("{snippet:" + x.Abbr + "}"))), 260);
    }

    private void AddLink()
    {
        // The address box is prefilled with the selected text when it starts with "http". An empty
        // answer or an address that is not absolute cancels.
        var current = _rich.Selection.Text;
        var target = Dialog.Ask(Win, "Add a link", "Web address", current.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? current : "https://", "Add link");
        if (string.IsNullOrWhiteSpace(target) || !Uri.TryCreate(target, UriKind.Absolute, out var uri)) return;
        // With no text selected, the address itself is written in as the link text.
        if (_rich.Selection.IsEmpty) _rich.Selection.Text = target;
        // The Hyperlink constructor throws ArgumentException when the selected range cannot become
        // one link, and the dialog then asks for text within a single paragraph.
        try { new Hyperlink(_rich.Selection.Start, _rich.Selection.End) { NavigateUri = uri }; }
        catch (ArgumentException) { Dialog.Inform(Win, "The link could not be added", "Select text inside a single paragraph and try again."); }
    }

    private void SwitchMode(int mode)
    {
        // Switching to formatted text builds a document from the plain text. Switching back
        // flattens the document, after a confirmation when it has formatting.
        if (_loading || _cur == null) return;
        if (mode == 1) RichEdit.Write(_rich.Document, RichDoc.FromPlain(_plain.Text));
        else
        {
            var doc = RichEdit.Read(_rich.Document);
            if (doc.HasFormatting && !Dialog.Confirm(Win, "Change to plain text?", "The bold, links and lists in this snippet will be lost.", "Change to plain text"))
            { _loading = true; Kit.SetPill(_modePills, 1); _loading = false; return; }
            _plain.Text = doc.ToPlain();
        }
        Changed();
    }

    /// <summary>
    /// The group for a new snippet is the shown group. Under "All snippets" it is the first group
    /// with an empty Kind, and "My snippets" is created when there is none.
    /// </summary>
    private long TargetGroup() => _groupId != 0 ? _groupId
        : (_groups.FirstOrDefault(g => g.Kind == "")?.Id ?? App.Data.AddGroup("My snippets", "", true).Id);

    public void New(string text)
    {
        Flush();
        // The search is cleared so the new row is not filtered out of the list.
        _search.Text = "";
        var s = new Snippet
        {
            GroupId = TargetGroup(),
            Content = text.Replace("\r\n", "\n"),
            Trigger = Trigger.Delimiter,
            KeepDelimiter = true,
            Literal = text.Contains('{'),
            Name = text.Length == 0 ? "" : FirstWords(text),
        };
        // The snippet is stored at once and the engine reloaded. The page then switches to its
        // group and selects it by the id that saving gave it.
        App.Data.SaveSnippet(s);
        App.Engine.Reload();
        _groupId = s.GroupId;
        Reload(s.Id);
        // Focus is queued at Input priority, after the reload. An empty snippet focuses the name
        // box; one made from text focuses the abbreviation box.
        Dispatcher.BeginInvoke(() => { var b = text.Length == 0 ? _name : _abbr; b.Focus(); b.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private static string FirstWords(string text)
    {
        // Takes the first line of the trimmed text. A 50-character line becomes its first 36
        // characters, trailing spaces removed, plus "…".
        var line = text.Trim().Split('\n')[0].Trim();
        return line.Length <= 36 ? line : line[..36].TrimEnd() + "…";
    }

    private void Duplicate()
    {
        if (_cur == null) return;
        // Edits are flushed first, so the copy includes them.
        Flush();
        var copy = _cur.Clone();
        // The id is reset and the abbreviation cleared before SaveSnippet, so the copy does not
        // share the original's abbreviation. An unnamed original yields "(copy)" because of the
        // Trim.
        copy.Id = 0; copy.Name = (copy.Name + " (copy)").Trim(); copy.Abbr = "";
        App.Data.SaveSnippet(copy);
        App.Engine.Reload();
        Reload(copy.Id);
    }

    private void Delete()
    {
        if (_cur == null) return;
        // Named snippets are shown in curly quotes in the dialog title.
        var name = _cur.Name.Length > 0 ? "“" + _cur.Name + "”" : "this snippet";
        if (!Dialog.Confirm(Win, "Delete " + name + "?", "The snippet and its usage count are removed. This cannot be undone.", "Delete")) return;
        // Pending edits are dropped rather than flushed. _cur is cleared before Reload, so the
        // Flush inside it has nothing to save.
        _dirty = false;
        App.Data.DeleteSnippet(_cur.Id);
        App.Engine.Reload();
        _cur = null;
        Reload(null);
    }

    // groups
    private Group CurrentGroup => _groups.FirstOrDefault(g => g.Id == _groupId);

    /// <summary>
    /// An empty or cancelled name does nothing; otherwise the new group becomes the shown one.
    /// </summary>
    private void NewGroup()
    {
        var name = Dialog.Ask(Win, "New group", "Name of the group", "", "Create");
        if (string.IsNullOrEmpty(name)) return;
        _groupId = App.Data.AddGroup(name, "", true).Id;
        Reload(null);
    }

    private void RenameGroup()
    {
        // CurrentGroup is null under "All snippets", which cannot be renamed.
        var g = CurrentGroup;
        if (g == null) { Dialog.Inform(Win, "Choose a group first", "“All snippets” is not a group. Choose one of the groups below it."); return; }
        var name = Dialog.Ask(Win, "Rename group", "Name of the group", g.Name, "Rename");
        if (string.IsNullOrEmpty(name)) return;
        // The group object in _groups is renamed in place and saved, and Reload then redraws both
        // lists.
        g.Name = name;
        App.Data.SaveGroup(g);
        Reload(_cur?.Id);
    }

    private void DeleteGroup()
    {
        var g = CurrentGroup;
        if (g == null) { Dialog.Inform(Win, "Choose a group first", "“All snippets” is not a group. Choose one of the groups below it."); return; }
        // The confirmation states how many snippets will be deleted with the group.
        var n = _snippets.Count(s => s.GroupId == g.Id);
        if (!Dialog.Confirm(Win, "Delete the group “" + g.Name + "”?", Fmt.Count(n, "snippet", "snippets") + " in it will be deleted with it. This cannot be undone. Export the group first if you may want it back.", "Delete group")) return;
        // Unsaved edits and the open snippet are dropped before deleting, and the page returns to
        // "All snippets".
        _dirty = false;
        _cur = null;
        App.Data.DeleteGroup(g.Id);
        App.Engine.Reload();
        _groupId = 0;
        Reload(null);
    }

    private void ToggleGroup()
    {
        var g = CurrentGroup;
        if (g == null) return;
        // Copies the checkbox into the group's Enabled flag, then reloads the engine and the lists
        // so rows and the group entry show the new state.
        g.Enabled = _groupOn.IsChecked == true;
        App.Data.SaveGroup(g);
        App.Engine.Reload();
        Reload(_cur?.Id);
    }

    private void Export(bool everything)
    {
        Flush();
        var g = CurrentGroup;
        if (!everything && g == null) { Dialog.Inform(Win, "Choose a group first", "Choose the group to export, or use “Export everything”."); return; }
        // The file name defaults to the group's name, or a general name when exporting everything,
        // for which a null id list is passed.
        var file = Kit.AskSaveFile((everything ? "Shorthand snippets" : g.Name) + ".shorthand", Portability.FileFilter, ".shorthand");
        if (file == null) return;
        try
        {
            var n = Portability.Export(App.Data, file, everything ? null : new[] { g.Id });
            Dialog.Inform(Win, "Exported", Fmt.Count(n, "snippet", "snippets") + " saved to " + file + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialog.Inform(Win, "The file could not be saved", ex.Message);
        }
    }

    private void Import()
    {
        Flush();
        var file = Kit.AskOpenFile(Portability.FileFilter);
        if (file == null) return;
        try
        {
            // The result holds the counts of groups added, snippets added and snippets skipped as
            // already present.
            var (groups, imported, skipped) = Portability.Import(App.Data, file);
            App.Engine.Reload();
            Reload(null);
            Dialog.Inform(Win, "Imported", Fmt.Count(imported, "snippet", "snippets") + " added to " + Fmt.Count(groups, "group", "groups") + "." + (skipped > 0 ? " " + Fmt.Count(skipped, "was", "were") + " already there and left alone." : ""));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // A JsonException is reported as a wrong kind of file; the other listed errors show
            // their own message.
            Dialog.Inform(Win, "The file could not be imported", ex is JsonException ? "This is not a Shorthand snippets file." : ex.Message);
        }
    }

    private void ImportCsv()
    {
        Flush();
        var file = Kit.AskOpenFile("CSV file (*.csv)|*.csv|All files (*.*)|*.*");
        if (file == null) return;
        try
        {
            // Rows go into the shown group. Under "All snippets" a new group named after the file
            // is created, so importing contacts.csv makes a group "contacts".
            var id = CurrentGroup?.Id ?? App.Data.AddGroup(Path.GetFileNameWithoutExtension(file), "", true).Id;
            var (added, skipped) = Portability.ImportCsv(App.Data, file, id);
            App.Engine.Reload();
            _groupId = id;
            Reload(null);
            Dialog.Inform(Win, "Imported from CSV", Fmt.Count(added, "snippet", "snippets") + " added."
                + (skipped > 0 ? " " + Fmt.Count(skipped, "row was", "rows were") + " left out: empty, a duplicate, or without both an abbreviation and text." : "")
                + " The file is read as two columns: abbreviation, then text. A third column, if there is one, becomes the name.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialog.Inform(Win, "The file could not be imported", ex.Message);
        }
    }

    // small helpers for the toolbar above the text box
    private Button Tool(string label, string tip, Action act, FontWeight? weight = null, FontStyle? style = null)
    {
        // Builds a toolbar button with the application's "Tool" style. After its action it gives
        // focus back to the rich box and calls Changed, because formatting changes the document.
        var b = new Button
        {
            Content = label,
            Style = (Style)Application.Current.FindResource("Tool"),
            ToolTip = tip,
            Margin = new Thickness(0, 0, 6, 0),
        };
        if (weight != null) b.FontWeight = weight.Value;
        if (style != null) b.FontStyle = style.Value;
        b.Click += (_, _) => { act(); _rich.Focus(); Changed(); };
        return b;
    }
}
