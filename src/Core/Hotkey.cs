namespace Shorthand.Core;

/// <summary>
/// Turning <c>Ctrl+Alt+Shift+E</c> into something that can be registered,
/// and back. <see cref="ToString"/> writes the form <see cref="Parse"/> reads.
/// </summary>
public sealed record Hotkey(uint Mods, uint Vk)
{
    /// <summary>Named keys that aren't a letter, a digit or F1-F24. Display
    /// name first — it's what gets written back out.</summary>
    private static readonly (string Name, uint Vk)[] Named =
    [
        ("Space", 0x20), ("Enter", 0x0D), ("Tab", 0x09),
        ("Insert", 0x2D), ("Delete", 0x2E), ("Home", 0x24), ("End", 0x23),
        ("PageUp", 0x21), ("PageDown", 0x22), ("Up", 0x26), ("Down", 0x28),
        ("Left", 0x25), ("Right", 0x27),
        ("Pause", 0x13),     // VK_PAUSE — Break on most keyboards
        ("Backspace", 0x08),
        // OEM punctuation.
        (";", 0xBA), ("=", 0xBB), (",", 0xBC), ("-", 0xBD),
        (".", 0xBE), ("/", 0xBF), ("`", 0xC0), ("[", 0xDB),
        ("\\", 0xDC), ("]", 0xDD), ("'", 0xDE),
    ];

    /// <summary>Null when a token isn't recognised or the combination can't be used.</summary>
    public static Hotkey? Parse(string text)
    {
        uint mods = 0, vk = 0;
        foreach (var raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Lowered only to match the modifier words. The Named lookup below compares the
            // untouched token, ignoring case.
            var t = raw.ToLowerInvariant();
            if (t is "ctrl" or "control") mods |= KeyboardHook.MOD_CONTROL;
            else if (t == "alt") mods |= KeyboardHook.MOD_ALT;
            else if (t == "shift") mods |= KeyboardHook.MOD_SHIFT;
            else if (t is "win" or "windows") mods |= KeyboardHook.MOD_WIN;
            else if (t.Length == 1 && char.IsAsciiLetterOrDigit(t[0])) vk = char.ToUpperInvariant(t[0]);
            else if (t.Length is 2 or 3 && t[0] == 'f' && int.TryParse(t[1..], out var f) && f is >= 1 and <= 24) vk = (uint)(0x70 + f - 1);
            else if (Named.FirstOrDefault(n => n.Name.Equals(raw, StringComparison.OrdinalIgnoreCase)) is { Vk: > 0 } named) vk = named.Vk;
            else return null;
        }
        // Every token may have been a modifier, or the text was empty or only '+' signs. Either
        // way no key was set.
        if (vk == 0) return null;  // modifiers alone aren't a hotkey
        // Outside F1-F24 a key needs Ctrl, Alt or Win — Shift alone
        // doesn't count.
        if (!(vk is >= 0x70 and <= 0x87)
            && (mods & (KeyboardHook.MOD_CONTROL | KeyboardHook.MOD_ALT | KeyboardHook.MOD_WIN)) == 0)
            return null;
        // A later key token replaces an earlier one, so "Ctrl+A+B" gives Ctrl+B.
        return new Hotkey(mods, vk);
    }

    /// <summary>The key <paramref name="vk"/> is written as — the same names
    /// <see cref="ToString"/> builds the combination from — or null for a key
    /// no combination of these can reach.</summary>
    public static string? Name(uint vk) =>
        (vk is (>= '0' and <= '9') or >= 'A' and <= 'Z' ? ((char)vk).ToString() : null)
        ?? (vk is >= 0x70 and <= 0x87 ? $"F{vk - 0x70 + 1}" : null)
        ?? Named.FirstOrDefault(n => n.Vk == vk).Name;

    /// <summary>"Ctrl+Alt+Shift+Win", in that order, then the key. The same
    /// string Parse reads.</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if ((Mods & KeyboardHook.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((Mods & KeyboardHook.MOD_ALT) != 0) parts.Add("Alt");
        if ((Mods & KeyboardHook.MOD_SHIFT) != 0) parts.Add("Shift");
        if ((Mods & KeyboardHook.MOD_WIN) != 0) parts.Add("Win");
        // "?" is not a token Parse accepts, so a Vk without a name does not survive a round trip.
        parts.Add(Name(Vk) ?? "?");
        return string.Join('+', parts);
    }

    /// <summary>Built from a press — the settings box records the combination
    /// by listening rather than typing it, so it can assemble one no textbox
    /// could describe ("Ctrl+Shift+;"). Null for a key these names can’t reach
    /// or a combination <see cref="Parse"/> rejects.</summary>
    public static Hotkey? FromKeys(bool ctrl, bool alt, bool shift, bool win, uint vk)
    {
        // Rejected here before ToString can write "?" for it.
        if (Name(vk) is null) return null;
        uint mods = (ctrl ? KeyboardHook.MOD_CONTROL : 0) | (alt ? KeyboardHook.MOD_ALT : 0)
                  | (shift ? KeyboardHook.MOD_SHIFT : 0) | (win ? KeyboardHook.MOD_WIN : 0);
        // Going through Parse applies the same modifier rule to recorded presses. Shift+A gives
        // null, while Shift+F5 is kept.
        return Parse(new Hotkey(mods, vk).ToString());
    }
}
