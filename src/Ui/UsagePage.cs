/*
 * Shows expansion totals for the current week, the current month and all time, a per-snippet
 * table, and a time-saved estimate based on a typing speed the user sets. Refresh does all the
 * reading and drawing. It clamps the stored speed, asks App.Data for totals from three start days
 * and for per-snippet rows, then rewrites the three stat cards, the explanation and the table. It
 * runs when the page is shown, after the counts are cleared, and after a speed entry is saved or
 * rejected.
 */
namespace Shorthand.Ui;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shorthand.Core;

/// <summary>
/// Settings → Usage: how often the snippets have been used this week, this month and
/// in total, and roughly how long they have saved.
/// </summary>
public sealed class UsagePage : PageBase
{
	public override string Title => "Usage";
	private readonly Stat[] _count;
	private readonly Table _table;
	private readonly TextBlock _assumptions;
	private readonly TextBox _wpm;

	public UsagePage()
	{
		_count =
		[
			new("This week", 24), new("This month", 24), new("In total", 24)
		];
		_table = new Table(
			("Snippet", 2.2, false), ("Abbreviation", 1, false),
			("Times used", 0.8, true), ("Keystrokes saved", 1, true), ("Last used", 1, true));
		_assumptions = Kit.T("", 12.5, Kit.Dim, wrap: true);
		_wpm = Kit.Input(60, false);
		_wpm.TextAlignment = TextAlignment.Center;
		_wpm.LostFocus += (_, _) => SaveWpm();
		_wpm.KeyDown += (_, e) => { if (e.Key == Key.Enter) { SaveWpm(); } };

		var clear = Kit.Ghost("Clear the counts", () =>
		{
			if (!Dialog.Confirm(Window.GetWindow(this), "Clear the usage counts?",
					"The counts go back to zero. Your snippets are not touched.", "Clear counts")) return;
			App.Data.ClearUsage();
			Refresh();
		});
		clear.HorizontalAlignment = HorizontalAlignment.Left;
		Content = Kit.Stack(14,
			Kit.Row([.. _count.Select(s => Kit.Card(s))]),
			Kit.Titled("How the estimate is made", Kit.Stack(10,
				_assumptions,
				Kit.Inline(8, Kit.T("My typing speed:"),
					_wpm, Kit.T("words per minute", 13, Kit.Dim)))),
			Kit.Titled("By snippet", Kit.Stack(12, _table, clear)));
	}

	public override void Shown() => Refresh();

	private void SaveWpm()
	{
		// Text that is not a number, or is outside 5 to 250, is not saved; Refresh puts the stored
		// speed back in the box. An unchanged value returns without writing.
		if (!int.TryParse(_wpm.Text.Trim(), out int v) || v < 5 || v > 250)
		{
			Refresh();
			return;
		}
		var s = App.Data.LoadSettings();
		if (s.Wpm == v) return;
		s.Wpm = v;
		App.Data.SaveSettings(s);
		Refresh();
	}

	private void Refresh()
	{
		// The stored value is clamped too, so the box and the estimate always use a speed from 5
		// to 250.
		int wpm = Math.Clamp(App.Data.LoadSettings().Wpm, 5, 250);
		_wpm.Text = wpm.ToString();
		var today = DateTime.Today;
		// DayOfWeek counts Sunday as 0, so this gives the days back to Monday. For Wednesday (3):
		// (7+3-1)%7 = 2 days back. For Sunday (0): (7+0-1)%7 = 6 days back.
		var monday = today.AddDays(-((7 + (int)today.DayOfWeek - 1) % 7));
		var ranges = new[]
		{
			(App.Data.Totals(Fmt.Day(monday)), $"since Monday {monday:d MMM}"),
			(App.Data.Totals(Fmt.Day(new DateTime(today.Year, today.Month, 1))),
				$"in {today:MMMM}"),
			(App.Data.Totals(0), "since Shorthand was installed")
		};
		for (int i = 0; i < 3; i++)
		{
			var (totals, label) = ranges[i];
			// Keystrokes divided by keystrokes per minute, times 60. For example, 600 saved at 40
			// wpm is 600/200 = 3 minutes, or 180 seconds.
			double seconds = totals.Saved / (wpm * 5.0) * 60.0;
			_count[i].Set(
				Fmt.Count(totals.Count, "expansion", "expansions"),
				totals.Count == 0
					? "Nothing yet " + label + "."
					: $"{totals.Saved:N0} keystrokes and about {Fmt.Duration(seconds)} saved {label}.");
		}
		_assumptions.Text = string.Concat(
			"Keystrokes saved = the length of the inserted text minus the length of the abbreviation you typed, added up over every expansion. ",
			$"Time saved = those keystrokes at your typing speed, counting 5 keystrokes as one word ({wpm} words per minute = {wpm * 5} keystrokes per minute). ",
			"It is an estimate: it does not count the Shift key or corrections you would have made, nor the time spent filling in a form. Only a count per snippet per day is kept. What was inserted, and where, is not recorded.");

		var rows = App.Data.UsageBySnippet(0);
		_table.SetRows(rows.Select(r => new[]
		{
			r.Name.Length > 0 ? r.Name : "(no name)",
			r.Abbr,
			r.Count.ToString("N0"),
			r.Saved.ToString("N0"),
			new DateTime(r.LastDay / 10000, r.LastDay / 100 % 100, r.LastDay % 100).ToString("d MMM yyyy")
		}).ToList(), empty: "No snippet has been used yet. Type ;ty and a space in any program to try one.");
	}
}
