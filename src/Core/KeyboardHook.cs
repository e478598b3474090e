namespace Shorthand.Core;

/// <summary>The low-level keyboard hook, and the modifier values RegisterHotKey takes.</summary>
public sealed class KeyboardHook
{
    public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;
}
