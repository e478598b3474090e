/*
 * Shows the licence state and drives activation, re-checking, deactivation and updates through
 * Licensing.Client. Render reads Licensing.Status and chooses which panel is visible: the key
 * entry or the owner buttons. It runs on construction, on each Shown, and whenever Licensing
 * raises Changed. Every button's work runs through Busy, so a second action started while one is
 * awaited is dropped, and an unexpected exception ends up in the note line. Licence actions pass
 * the new status to Licensing.Set and report through Say. Update actions write to the update text
 * and share the found update through Licensing.PendingUpdate.
 */
namespace Shorthand.Ui;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;
using Shorthand.Core;

/// <summary>
/// Settings → Licence: the licence state, entering or checking a key, what a licence
/// includes, and checking for and installing updates.
/// </summary>
public sealed class LicencePage : PageBase
{
	public override string Title => "Licence";
	private readonly TextBlock _state;
	private readonly TextBlock _message;
	private readonly TextBlock _detail;
	private readonly TextBlock _note;
	private readonly TextBox _key;
	private readonly Button _activate;
	private readonly Button _buy;
	private readonly Button _check;
	private readonly Button _deactivate;
	private readonly Button _manage;
	private readonly StackPanel _keyPanel;
	private readonly StackPanel _ownerPanel;
	private readonly TextBlock _updateText;
	private readonly Button _updateCheck;
	private readonly Button _install;
	/// <summary>
	/// True while a Busy action is being awaited. A click or Enter during that time is ignored, not
	/// queued.
	/// </summary>
	private bool _busy;

	private static Button Btn(string text) =>
		new() { Content = text, Margin = new(0, 0, 10, 0) };

	/// <summary>
	/// Lays controls side by side and centres each FrameworkElement vertically, so the text box and
	/// buttons line up.
	/// </summary>
	private static StackPanel Line(params UIElement[] kids)
	{
		var line = new StackPanel { Orientation = Orientation.Horizontal };
		foreach (var kid in kids)
		{
			if (kid is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
			line.Children.Add(kid);
		}
		return line;
	}

	public LicencePage()
	{
		_state = Kit.T("", 24, bold: true);
		_message = Kit.T("", 13.5, wrap: true);
		_detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
		_note = Kit.T("", 12.5, Kit.Dim, wrap: true);
		_key = new TextBox
		{
			Width = 330,
			TextAlignment = TextAlignment.Left,
			CharacterCasing = CharacterCasing.Upper
		};
		_activate = Btn("Activate");
		_buy = Btn("Buy a licence");
		_check = Btn("Check licence now");
		_deactivate = Btn("Deactivate this PC");
		_manage = Btn("Manage licence online");
		_updateText = Kit.T("", 13, wrap: true);
		_updateCheck = Btn("Check for updates");
		_install = Btn("Download and install");
		_key.Margin = new(0, 0, 10, 0);

		_keyPanel = Kit.Stack(12,
			Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
			Line(_key, _activate, _buy));
		_ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

		_activate.Click += async (_, _) => await Activate();
		_key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
		_buy.Click += (_, _) => Open(Licensing.StoreUrl);
		_manage.Click += (_, _) => Open(Licensing.ManageUrl);
		_check.Click += async (_, _) => await Check();
		_deactivate.Click += async (_, _) => await Deactivate();
		_updateCheck.Click += async (_, _) => await CheckUpdate();
		_install.Click += async (_, _) => await Install();

		// Columns are given as title, width weight and a flag; the first column has no title
		// because it holds the feature names.
		var table = new Table(("", 2.2, false), ("After the trial", 0.8, false), ("Licensed", 0.8, false));
		table.SetRows(
			[
				["Expanding abbreviations in any program", "No", "Yes"],
				["The search popup and the keyboard shortcuts", "No", "Yes"],
				["Creating and editing snippets, groups and placeholders", "No", "Yes"],
				["Import, and the usage page", "No", "Yes"],
				["Exporting your snippets to a file", "Yes", "Yes"]
			],
			(r, c) => c switch
			{
				0 => Kit.Fg,
				2 => Kit.Good,
				_ => r == 4 ? Kit.Good : Kit.Dim
			},
			"Nothing to show yet.");

		Content = Kit.Stack(14,
			Kit.Card(Kit.Stack(8, _state, _message, _detail)),
			Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
			Kit.Titled("What a licence includes", Kit.Stack(12,
				table,
				Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that. After the trial Shorthand stops watching the keyboard altogether and shows only a screen for entering a key. Your snippets are kept, can still be exported, and work again as soon as a key is entered.", 12, Kit.Faint, wrap: true))),
			Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

		_updateText.Text = "You have version " + Licensing.Version + ".";
		_install.Visibility = Visibility.Collapsed;
		// Kept for the page's lifetime, so any status change Licensing reports redraws the page,
		// even when this page did not start it.
		Licensing.Changed += Render;
		Render();
	}

	public override void Shown()
	{
		// Clears a note left from an earlier visit; Render then hides the note because its text is
		// empty.
		_note.Text = "";
		Render();
		ShowPendingUpdate();
	}

	private void Render()
	{
		var status = Licensing.Status;
		_state.Text = Licensing.ShortLabel(status);
		// Good when licensed. Accent when not licensed but CanRun is true. Watch colour otherwise.
		_state.Foreground = status.State == LicenceState.Licensed ? Kit.Good
			: status.CanRun ? Kit.Accent : Kit.Watch;
		// The two trial states get fixed wording; every other state shows the message carried by
		// the status itself.
		_message.Text = status.State switch
		{
			LicenceState.TrialActive => "Everything works during the trial. After it ends, Shorthand stops working until a licence key is entered. Your snippets are kept and can still be exported.",
			LicenceState.TrialEnded => "The trial has ended. Enter a licence key to carry on.",
			_ => status.Message
		};

		var details = new List<string>();
		var licence = status.Licence;
		if (licence != null)
		{
			details.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
			// A null OfflineUntil is shown as working offline indefinitely.
			details.Add(licence.OfflineUntil is { } until
				? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
				: "Works without reaching the licence server indefinitely.");
		}
		if (status.LicenceFileRejected)
			details.Add("A licence file on this PC was not genuine and was ignored.");
		_detail.Text = string.Join(" ", details);
		_detail.Visibility = details.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

		// A licence is treated as owned whenever the status carries a Licence object, whatever its
		// State. In that case the key entry is hidden and the check, deactivate and manage buttons
		// are shown.
		bool owned = status.Licence != null;
		_keyPanel.Visibility = owned ? Visibility.Collapsed : Visibility.Visible;
		_ownerPanel.Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
		// The note keeps whatever Say last wrote, so a redraw caused by Changed does not wipe a
		// message that was just shown.
		_note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private void Say(string text, bool problem = false)
	{
		_note.Text = text;
		_note.Foreground = problem ? Kit.Bad : Kit.Good;
		_note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private static void Open(string url)
	{
		try
		{
			// UseShellExecute is needed for a URL to open in the default handler rather than be
			// run as a file. Start can return null, hence the null check. Failures are only
			// logged; nothing is shown to the user.
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
		}
		catch (Exception ex)
		{
			Log.Error("Open link", ex);
		}
	}

	private async Task Busy(Func<Task> action)
	{
		if (_busy) return;
		_busy = true;
		try
		{
			await action();
		}
		catch (Exception ex)
		{
			Log.Error("Licence action", ex);
			Say("Something went wrong: " + ex.Message, true);
		}
		finally
		{
			// Reset in finally so a thrown action does not lock the page against later clicks.
			_busy = false;
		}
	}

	private Task Activate() => Busy(async () =>
	{
		var key = _key.Text.Trim();
		if (key == "")
		{
			Say("Enter your licence key first.", true);
			return;
		}
		// Clears any earlier note before the server call, so a stale result is not left on screen
		// while waiting.
		Say("");
		var result = await Licensing.Client.ActivateAsync(key);
		// On failure the key stays in the box so it can be corrected. The returned status is
		// stored either way.
		if (result.Success) _key.Clear();
		Licensing.Set(result.Status);
		Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
	});

	private Task Check() => Busy(async () =>
	{
		var result = await Licensing.Client.RefreshAsync(true);
		Licensing.Set(result.Status);
		// Outcomes other than these three leave the note as Say last set it.
		switch (result.Outcome)
		{
			case CheckOutcome.Confirmed:
				Say("Confirmed with the licence server just now.");
				break;
			case CheckOutcome.Unreachable:
				Say("The licence server could not be reached, so nothing changed.", true);
				break;
			case CheckOutcome.Rejected:
				Say(result.Status.Message, true);
				break;
		}
	});

	private Task Deactivate() => Busy(async () =>
	{
		// Cancel returns before any server call; Busy's finally still clears the flag.
		if (MessageBox.Show(Window.GetWindow(this),
				"Deactivate this PC so the licence can be used on another one?", "Shorthand",
				MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
		bool done = await Licensing.Client.DeactivateAsync();
		// Reload runs before Status is read, so the status handed to Set reflects storage after
		// the attempt, whether or not the server was reached.
		Licensing.Reload();
		Licensing.Set(Licensing.Status);
		Say(done
			? "This PC is deactivated. The licence can now be used on another PC."
			: "The licence server could not be reached, so this PC is still activated.", !done);
	});

	private void ShowPendingUpdate()
	{
		var update = Licensing.PendingUpdate;
		if (update == null) return;
		// Size is divided by 1048576 to give megabytes; for example, 15728640 becomes "15.0 MB".
		// TrimEnd drops the trailing newline when Notes is empty.
		_updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
		_install.Visibility = Visibility.Visible;
	}

	private Task CheckUpdate() => Busy(async () =>
	{
		// The old pending update is hidden and cleared before checking, so a failed check cannot
		// leave an earlier update installable.
		_install.Visibility = Visibility.Collapsed;
		Licensing.PendingUpdate = null;
		try
		{
			var check = await Licensing.Client.CheckForUpdateAsync();
			Licensing.PendingUpdate = check.Update;
			if (check.Update != null)
			{
				ShowPendingUpdate();
				return;
			}
			// No update was offered and the licence is not entitled: the text names LatestVersion
			// and RenewUrl, and the install button stays hidden.
			if (!check.Entitled)
			{
				_updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
				return;
			}
			_updateText.Text = "You have the latest version (" + Licensing.Version + ").";
		}
		catch (UpdateVerificationException ex)
		{
			_updateText.Text = ex.Message;
		}
		catch (MintUnreachableException)
		{
			_updateText.Text = "The update server could not be reached.";
		}
	});

	private Task Install() => Busy(async () =>
	{
		var update = Licensing.PendingUpdate;
		// Install only acts on an update stored by a check; it returns quietly if there is none.
		if (update == null) return;
		try
		{
			// A Progress created here posts each report back to the UI thread, so the text can be
			// set directly. p is a fraction, so 0.42 is shown as 42%.
			var progress = new Progress<double>(p =>
				_updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
			var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
			_updateText.Text = "Verified. Installing…";
			// If the installer cannot start, the Win32Exception below is caught before
			// QuitForUpdate, and the app keeps running.
			Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
			App.QuitForUpdate();
		}
		catch (UpdateVerificationException ex)
		{
			_updateText.Text = ex.Message;
		}
		catch (MintUnreachableException)
		{
			_updateText.Text = "The update could not be downloaded. Nothing was installed.";
		}
		catch (System.ComponentModel.Win32Exception)
		{
			_updateText.Text = "The installer could not be started. Nothing was installed.";
		}
	});
}
