/*
 * Lets the user edit the list of excluded programs held in the saved settings. Every change (typed
 * in, picked from the running-apps menu, restored from the starting list, or removed with a row's
 * button) loads the settings afresh and edits their Excluded list. It then goes through Save,
 * which writes the settings, calls App.Engine.Reload and rebuilds the rows. Because the rows are
 * redrawn from storage each time, the screen shows what was saved rather than a copy kept by the
 * page.
 */
namespace Shorthand.Ui;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shorthand.Core;

/// <summary>
/// Settings → Excluded apps: abbreviations do nothing while one of these programs owns the
/// window.
/// </summary>
public sealed class ExcludedPage : PageBase
{
	public override string Title => "Excluded apps";
	private readonly StackPanel _rows = new();
	private readonly TextBox _add = Kit.Input(260);

	public ExcludedPage()
	{
		var add = Kit.Primary("Add", () => Add(_add.Text));
		var running = Kit.Ghost("Add a running app ▾", null);
		running.Click += (_, _) => Kit.Menu(running,
			Front.RunningApps().Select(a => (a, (Action)(() => Add(a)))), width: 220);
		// Merges rather than replaces: starting names already in the list, compared without regard
		// to case, are skipped, and anything the user added stays.
		var defaults = Kit.Ghost("Put back the starting list", () =>
		{
			var s = App.Data.LoadSettings();
			foreach (var a in Defaults.ExcludedApps)
				if (!s.Excluded.Contains(a, StringComparer.OrdinalIgnoreCase)) s.Excluded.Add(a);
			Save(s);
		});
		_add.KeyDown += (_, e) => { if (e.Key == Key.Enter) Add(_add.Text); };

		Content = Kit.Stack(14,
			Kit.Card(Kit.Stack(8,
				Kit.T("In these programs Shorthand does nothing at all", 15, bold: true),
				Kit.T("While one of them is the window in front, key presses are not looked at, nothing is kept in memory, abbreviations do not expand and the “new snippet from selection” shortcut does nothing. The list starts with common password managers, and with remote-desktop and virtual-machine windows, where the typing belongs to another computer. Add any program you would rather keep Shorthand out of.", 13, Kit.Dim, wrap: true))),
			Kit.Titled("Add a program", Kit.Stack(10,
				Kit.T("Type the program's file name, for example banking.exe, or pick one that is open now.", 12.5, Kit.Dim, wrap: true),
				Kit.Wrap(8, _add, add, running, defaults))),
			Kit.Titled("Excluded programs", _rows));
	}

	public override void Shown() => Refresh();

	private void Add(string name)
	{
		// A name that normalises to an empty string is ignored and the text box keeps its text.
		// Otherwise a case-insensitive duplicate is not added again, but the box is still cleared
		// and the settings saved.
		var key = Snippet.NormaliseApp(name);
		if (key.Length == 0) return;
		var s = App.Data.LoadSettings();
		if (!s.Excluded.Contains(key, StringComparer.OrdinalIgnoreCase)) s.Excluded.Add(key);
		_add.Text = "";
		Save(s);
	}

	private void Save(Settings s)
	{
		App.Data.SaveSettings(s);
		// The engine is reloaded right after the write so it can pick up the changed list, and
		// Refresh then rebuilds the rows from storage.
		App.Engine.Reload();
		Refresh();
	}

	private void Refresh()
	{
		_rows.Children.Clear();
		var s = App.Data.LoadSettings();
		if (s.Excluded.Count == 0)
			_rows.Children.Add(Kit.T("No program is excluded.", 12.5, Kit.Faint));

		foreach (var app in s.Excluded.OrderBy(a => a, StringComparer.OrdinalIgnoreCase))
		{
			var row = new DockPanel { Margin = new(0, 2, 0, 2) };
			var remove = Kit.Ghost("Remove", () =>
			{
				// Settings are reloaded at click time instead of reusing the list the row was
				// built from. Every case-insensitive match of this name is removed.
				var cur = App.Data.LoadSettings();
				cur.Excluded.RemoveAll(a => a.Equals(app, StringComparison.OrdinalIgnoreCase));
				Save(cur);
			});
			remove.Padding = new(0);
			// The button is docked right and added first, so the text, as the DockPanel's last
			// child, fills the remaining width.
			DockPanel.SetDock(remove, Dock.Right);
			row.Children.Add(remove);
			var text = Kit.T(app);
			text.VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(text);
			_rows.Children.Add(row);
		}
	}
}
