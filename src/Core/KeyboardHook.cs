namespace Shorthand.Core;

/// <summary>
/// The low-level keyboard hook, with a mouse hook beside it for clicks, and the modifier values
/// RegisterHotKey takes. Install it on a thread that runs a message loop: Windows calls the hooks
/// from that loop.
/// </summary>
public sealed unsafe class KeyboardHook
{
    public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;

    /// <summary>One key event; returning true swallows it.</summary>
    public delegate bool KeyHandler(uint vk, uint scan, uint flags, nuint extra);

    readonly KeyHandler _onKey;
    readonly Action _onClick;
    // Held in fields so the collector cannot take the delegates Windows calls.
    readonly Native.HookProc _keyProc, _mouseProc;
    nint _keys, _mouse;

    public KeyboardHook(KeyHandler onKey, Action onClick)
    {
        _onKey = onKey;
        _onClick = onClick;
        _keyProc = KeyProc;
        _mouseProc = MouseProc;
    }

    public bool Installed => _keys != 0;

    public bool Install()
    {
        nint module = Native.GetModuleHandleW(null);
        _keys = Native.SetWindowsHookExW(Native.WH_KEYBOARD_LL, _keyProc, module, 0);
        _mouse = Native.SetWindowsHookExW(Native.WH_MOUSE_LL, _mouseProc, module, 0);
        return Installed;
    }

    public void Uninstall()
    {
        if (_keys != 0) Native.UnhookWindowsHookEx(_keys);
        if (_mouse != 0) Native.UnhookWindowsHookEx(_mouse);
        _keys = _mouse = 0;
    }

    nint KeyProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var k = (Native.KBDLLHOOKSTRUCT*)lParam;
            // Shorthand's own input passes untouched and is not typing; a replayed key is the
            // user's own and goes to the handler like any other.
            if (k->dwExtraInfo != Injector.Self && _onKey(k->vkCode, k->scanCode, k->flags, k->dwExtraInfo)) return 1;
        }
        return Native.CallNextHookEx(_keys, code, wParam, lParam);
    }

    nint MouseProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (uint)wParam is Native.WM_LBUTTONDOWN or Native.WM_RBUTTONDOWN or Native.WM_MBUTTONDOWN) _onClick();
        return Native.CallNextHookEx(_mouse, code, wParam, lParam);
    }
}
