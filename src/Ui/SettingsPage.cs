/*
 * Builds the settings page and the about page, and holds static helpers that turn starting at
 * sign-in on and off through the current user's Run registry key. Each change on the settings page
 * follows the same path: load the stored settings, change one field and save them, and for
 * shortcuts and insertion numbers also call App.Engine.Reload. Shown refills the controls from
 * storage each time the page appears. ShowHotkeys also reruns whenever the engine reports that it
 * registered hotkeys. The about page is built once in its constructor from fixed text, the
 * version, privacy notes and data paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shorthand.Core;

namespace Shorthand.Ui;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Per-user Run key under HKEY_CURRENT_USER, so no elevation is needed to write it.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The process path is quoted so a path containing spaces stays one argument; --tray is passed
    /// on every automatic start.
    /// </summary>
    private static string Command => "\"" + Environment.ProcessPath + "\" --tray";

    public static bool AutostartOn()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        // A missing key gives null, and a missing or non-string value fails the type test, so both
        // read as off.
        return key?.GetValue("Shorthand") is string;
    }

    public static void SetAutostart(bool on)
    {
        // Only I/O, security and access errors are caught and logged. The checkbox is not reset on
        // failure; Shown reads the real registry state the next time the page appears.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            // CreateSubKey opens the key or creates it. DeleteValue with false does not throw when
            // the value is already gone, so turning off twice does nothing extra.
            if (on) key.SetValue("Shorthand", Command); else key.DeleteValue("Shorthand", false);
        }
        catch (Exception error) when (error is IOException or System.Security.SecurityException or UnauthorizedAccessException) { Log.Error("Autostart", error); }
    }

    public static void AutostartFirstRun()
    {
        // Nothing is written when Paths.Overridden is set.
        if (Paths.Overridden) return;
        // The flag is stored before the registry write, so autostart is switched on at most once.
        // If the user later turns it off, or the write fails, later starts leave it off.
        if (App.Data.GetState<Flag>("autostart_set") is not null) return;
        App.Data.SetState("autostart_set", new Flag { On = true });
        SetAutostart(true);
    }

    /// <summary>
    /// Only whether this state exists is checked; On is not read here.
    /// </summary>
    public sealed class Flag { public bool On { get; set; } }

    public override string Title => "Settings";

    private readonly CheckBox _autostart = Kit.Check("Start Shorthand when I sign in to Windows", false);
    private readonly StackPanel _themes;
    /// <summary>
    /// Index 0 is the search shortcut, 1 the new-snippet shortcut and 2 pause. The names, the
    /// values arrays and the switch in CaptureHotkey all use this order.
    /// </summary>
    private readonly TextBox[] _hotkeys = [Kit.Input(210), Kit.Input(210), Kit.Input(210)];
    private readonly TextBlock[] _hotkeyNotes = [Kit.T("", 12, Kit.Watch), Kit.T("", 12, Kit.Watch), Kit.T("", 12, Kit.Watch)];
    private readonly TextBox _typeMax = Kit.Input(60);
    private readonly TextBox _restore = Kit.Input(60);

    public SettingsPage()
    {
        // Stored theme strings map to pill indexes; any value other than light or dark selects the
        // first pill, and choosing that pill saves system.
        var current = App.Data.LoadSettings().Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        _themes = Kit.Pills([("Same as Windows", 0), ("Light", 1), ("Dark", 2)], current, v =>
        {
            var settings = App.Data.LoadSettings();
            settings.Theme = v switch { 1 => "light", 2 => "dark", _ => "system" };
            App.Data.SaveSettings(settings);
            // When App.ThemeForced is set, the choice is still saved but not applied now.
            if (!App.ThemeForced) Kit.ApplyTheme(settings.Theme);
        });

        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        string[] names = ["Search my snippets", "New snippet from the selected text", "Pause or resume Shorthand"];
        var hotkeyPanel = new List<UIElement>
        {
            Kit.T("Click a box and press the keys you want. A shortcut needs Ctrl, Alt or the Windows key in it. Press Backspace to switch one off.", 12.5, Kit.Dim, false, true),
        };
        for (var i = 0; i < 3; i++)
        {
            // A copy per iteration is needed: otherwise the lambda would capture the single loop
            // variable, and every box would see 3, past the end of the arrays.
            var index = i;
            var box = _hotkeys[i];
            // Read-only stops key presses from typing into the box, which only shows the captured
            // shortcut.
            box.IsReadOnly = true;
            box.TextAlignment = TextAlignment.Center;
            box.Cursor = Cursors.Hand;
            box.PreviewKeyDown += (_, e) => CaptureHotkey(index, e);
            var label = Kit.T(names[i], 13);
            label.Width = 250;
            hotkeyPanel.Add(Kit.Inline(10, label, box, _hotkeyNotes[i]));
        }

        foreach (var box in new[] { _typeMax, _restore })
        {
            box.TextAlignment = TextAlignment.Center;
            // Numbers are saved when the box loses focus or on Enter, not on every keystroke, so
            // partly typed values are not checked.
            box.LostFocus += (_, _) => SaveNumbers();
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) SaveNumbers(); };
        }

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Starting", Kit.Stack(6, _autostart,
                Kit.T("Shorthand runs from the notification area near the clock. It needs no administrator rights and installs no Windows service.", 12.5, Kit.Dim, false, true))),
            Kit.Titled("Keyboard shortcuts", Kit.Stack(10, hotkeyPanel.ToArray())),
            Kit.Titled("How text is inserted", Kit.Stack(10,
                Kit.Inline(8, Kit.T("Type plain text directly when it is no longer than", 13), _typeMax, Kit.T("characters", 13, Kit.Dim)),
                Kit.T("Longer text, text with line breaks and formatted text are pasted in instead, which is quicker and keeps the formatting. Whatever was on the clipboard is put back afterwards, and the snippet is marked so that clipboard history does not keep it.", 12.5, Kit.Dim, false, true),
                Kit.Inline(8, Kit.T("Put the clipboard back", 13), _restore, Kit.T("milliseconds after pasting", 13, Kit.Dim)),
                Kit.T("Raise this if a slow program sometimes pastes your old clipboard instead of the snippet.", 12.5, Kit.Dim, false, true))));

        // BeginInvoke queues the refresh on the page's dispatcher, so it runs on the UI thread
        // whichever thread raises the event.
        App.Engine.HotkeysRegistered += _ => Dispatcher.BeginInvoke(ShowHotkeys);
    }

    public override void Shown()
    {
        var settings = App.Data.LoadSettings();
        // Autostart is read from the registry, not from saved settings, so a change made outside
        // the app shows up as well.
        _autostart.IsChecked = AutostartOn();
        _typeMax.Text = settings.TypeMaxChars.ToString();
        _restore.Text = settings.ClipboardRestoreMs.ToString();
        ShowHotkeys();
    }

    private void ShowHotkeys()
    {
        var settings = App.Data.LoadSettings();
        string[] values = [settings.HotkeySearch, settings.HotkeyNew, settings.HotkeyPause];
        var ok = App.Engine.HotkeyOk;
        for (var i = 0; i < 3; i++)
        {
            _hotkeys[i].Text = values[i].Length == 0 ? "Off" : values[i];
            // A warning appears only for a shortcut that is set, when the engine's hook is
            // installed and the engine reports that its registration failed.
            _hotkeyNotes[i].Text = values[i].Length > 0 && App.Engine.HookInstalled && !ok[i]
                ? "Another program is using this shortcut. Choose a different one." : "";
        }
    }

    private void CaptureHotkey(int index, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Tab and Escape are left unhandled so focus can still move out of the box.
        if (key is Key.Tab or Key.Escape) return;
        e.Handled = true;
        // A modifier pressed alone is swallowed, and capture waits for the key that completes the
        // shortcut.
        if (key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) return;

        var modifiers = Keyboard.Modifiers;
        string result;
        // Backspace or Delete with no modifier stores an empty string, which means off.
        if ((key == Key.Back || key == Key.Delete) && modifiers == ModifierKeys.None) result = "";
        else
        {
            var hotkey = Hotkey.FromKeys(
                modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Alt),
                modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Windows),
                (uint)KeyInterop.VirtualKeyFromKey(key));
            // A null from Hotkey.FromKeys leaves the stored shortcut unchanged and only shows the
            // note.
            if (hotkey is null) { _hotkeyNotes[index].Text = "Use Ctrl, Alt or the Windows key together with another key."; return; }
            result = hotkey.ToString();
        }

        var settings = App.Data.LoadSettings();
        string[] values = [settings.HotkeySearch, settings.HotkeyNew, settings.HotkeyPause];
        // An empty value is exempt, so several shortcuts can be off at once. Otherwise the new
        // text is compared only with the other two slots, so setting a slot to its own current
        // shortcut is allowed.
        if (result.Length > 0 && values.Where((_, i) => i != index).Contains(result))
        { _hotkeyNotes[index].Text = "That shortcut is already used above or below."; return; }

        switch (index)
        {
            case 0: settings.HotkeySearch = result; break;
            case 1: settings.HotkeyNew = result; break;
            default: settings.HotkeyPause = result; break;
        }
        App.Data.SaveSettings(settings);
        _hotkeys[index].Text = result.Length == 0 ? "Off" : result;
        _hotkeyNotes[index].Text = "";
        // Settings are saved before Reload, so the engine reloads with the new shortcut already in
        // place.
        App.Engine.Reload();
    }

    private void SaveNumbers()
    {
        var settings = App.Data.LoadSettings();
        // Input that does not parse or is out of range is ignored. The typing limit must be 0 to
        // 2000 and the restore delay 100 to 5000 ms, so typing 50 for the delay keeps the old
        // value.
        if (int.TryParse(_typeMax.Text.Trim(), out var t) && t is >= 0 and <= 2000) settings.TypeMaxChars = t;
        if (int.TryParse(_restore.Text.Trim(), out var c) && c is >= 100 and <= 5000) settings.ClipboardRestoreMs = c;
        App.Data.SaveSettings(settings);
        App.Engine.Reload();
        // Writing the stored values back replaces rejected text with what was actually saved.
        _typeMax.Text = settings.TypeMaxChars.ToString();
        _restore.Text = settings.ClipboardRestoreMs.ToString();
    }
}

/// <summary>
/// A page that only shows information; its one button opens the data folder.
/// </summary>
public sealed class AboutPage : PageBase
{
    public override string Title => "About";

    public AboutPage()
    {
        var logo = MainWindow.Logo(44);
        var header = Kit.Inline(14, logo, Kit.Stack(2,
            Kit.T("Shorthand", 20, null, true), Kit.T("Version " + Licensing.Version + "  ·  text expander for Windows", 12.5, Kit.Dim)));

        var open = Kit.Ghost("Open the data folder", () => Kit.Open(Paths.DataDir));
        open.HorizontalAlignment = HorizontalAlignment.Left;

        // Each entry of Privacy.Limits is shown as its own bullet line.
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12, header,
                Kit.T("Type a short abbreviation in any program and Shorthand replaces it with text you saved in advance: an address, a reply, today's date, a block of code.", 13, Kit.Dim))),
            Kit.Titled("Your typing and your privacy", Privacy.Body()),
            Kit.Titled("Where it cannot work", Kit.Stack(8, Privacy.Limits.Select(l => (UIElement)Kit.T("•  " + l, 13, Kit.Dim)).ToArray())),
            Kit.Titled("Where things are kept", Kit.Stack(10,
                Kit.T("Your snippets, the usage counts and the settings are in one file on this PC: " + Paths.DbFile + ". The log beside it records starts, licence checks and errors by type; it never contains anything typed or any snippet text.", 13, Kit.Dim),
                open)));
    }
}
