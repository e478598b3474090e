using System.Runtime.InteropServices;

namespace Shorthand.Core;

/// <summary>
/// Key injection through SendInput. Text goes as KEYEVENTF_UNICODE, which is
/// independent of the receiving control's keyboard layout. Every input is
/// tagged in dwExtraInfo so the hook can tell these apart from the
/// keystrokes the user actually made.
/// </summary>
static class Injector
{
    /// <summary>
    /// The hook compares dwExtraInfo with this value to skip our own input. It must not match
    /// Replay.
    /// </summary>
    public const nuint Self = 0x53484E44;   // "SHND"
    /// <summary>A key the hook forwarded to us, replayed as it was.
    /// Told apart from Shorthand's own keystrokes.</summary>
    public const nuint Replay = 0x53484E52; // "SHNR"

    /// <summary>
    /// The most inputs passed to one SendInput call.
    /// </summary>
    const int Chunk = 60;

    // KEYEVENTF_EXTENDEDKEY for the keys on the extended part of the keyboard.
    static bool Extended(ushort vk) =>
        vk is 0x21 or 0x22 or 0x23 or 0x24      // PageUp/Down, End, Home
            or 0x25 or 0x26 or 0x27 or 0x28      // Left, Up, Right, Down
            or 0x2D or 0x2E                      // Insert, Delete
            or 0x5B or 0x5C                      // Win
            or 0xA3 or 0xA5;                     // Right Ctrl, Right Alt

    /// <summary>
    /// wScan comes from the current layout's VK→scan mapping.
    /// </summary>
    static Native.INPUT Key(ushort vk, bool down, nuint tag = Self) => new()
    {
        type = Native.INPUT_KEYBOARD,
        ki = new Native.KEYBDINPUT
        {
            wVk = vk,
            // VK→scan by the keyboard's own layout.
            wScan = (ushort)Native.MapVirtualKeyExW(vk, 0, 0),
            dwFlags = (down ? 0u : Native.KEYEVENTF_KEYUP)
                      | (Extended(vk) ? Native.KEYEVENTF_EXTENDEDKEY : 0),
            dwExtraInfo = tag,
        },
    };

    /// <summary>
    /// wVk stays 0 and wScan carries one UTF-16 unit. A character outside the BMP goes as two
    /// surrogate units, each with its own down and up.
    /// </summary>
    static Native.INPUT Unicode(char c, bool down, nuint tag = Self) => new()
    {
        type = Native.INPUT_KEYBOARD,
        ki = new Native.KEYBDINPUT
        {
            wScan = c,
            dwFlags = Native.KEYEVENTF_UNICODE | (down ? 0u : Native.KEYEVENTF_KEYUP),
            dwExtraInfo = tag,
        },
    };

    static unsafe void Send(List<Native.INPUT> inputs)
    {
        // The span aliases the list's storage, so the list must not change while sending.
        var arr = CollectionsMarshal.AsSpan(inputs);
        // Sent in chunks, with a 1ms pause between one chunk and the next.
        for (int i = 0; i < arr.Length; i += Chunk)
        {
            // The pause comes only between chunks. 130 inputs are sent as 60, 60 and 10 with two
            // pauses.
            if (i > 0) Thread.Sleep(1);
            var slice = arr.Slice(i, Math.Min(Chunk, arr.Length - i));
            // slice is never empty here, because the loop runs only while i < arr.Length, so
            // &slice[0] is valid. An empty list sends nothing.
            fixed (Native.INPUT* p = &slice[0])
                Native.SendInput((uint)slice.Length, p, sizeof(Native.INPUT));
        }
    }

    /// <summary>Press and release <paramref name="vk"/> <paramref name="count"/> times.</summary>
    public static void Tap(ushort vk, int count = 1)
    {
        // Zero or a negative count sends nothing, not even an empty call.
        if (count <= 0) return;
        var inputs = new List<Native.INPUT>(count * 2);
        for (int i = 0; i < count; i++)
        {
            inputs.Add(Key(vk, true, Self));
            inputs.Add(Key(vk, false, Self));
        }
        Send(inputs);
    }

    /// <summary>Tap Backspace <paramref name="count"/> times.</summary>
    public static void Backspace(int count) => Tap(0x08, count);

    /// <summary>A key released, with no press before it.</summary>
    public static void KeyUp(ushort vk)
    {
        var inputs = new List<Native.INPUT>(1);
        inputs.Add(Key(vk, false, Self));
        Send(inputs);
    }

    /// <summary>A key pressed, with no release after it.</summary>
    public static void KeyDown(ushort vk)
    {
        var inputs = new List<Native.INPUT>(1);
        inputs.Add(Key(vk, true, Self));
        Send(inputs);
    }

    /// <summary>Type literal text via KEYEVENTF_UNICODE. No VkKeyScan ASCII assumption,
    /// so emoji work. \n is sent as VK_RETURN and \t as VK_TAB; \r is dropped.</summary>
    public static void Type(string text)
    {
        if (text.Length == 0) return;
        var inputs = new List<Native.INPUT>(text.Length * 2);
        foreach (var c in text)
        {
            // Only \n produces Enter, so "\r\n" and "\n" each give one Enter and a lone \r gives
            // nothing.
            if (c == '\r') continue; // CRLF → a single Enter
            if (c == '\t' || c == '\n')
            {
                // Tab and Enter go as real keys, not as Unicode characters.
                var vk = c == '\n' ? (ushort)0x0D : (ushort)0x09;
                inputs.Add(Key(vk, true));
                inputs.Add(Key(vk, false));
                continue;
            }
            inputs.Add(Unicode(c, true));
            inputs.Add(Unicode(c, false));
        }
        Send(inputs);
    }

    /// <summary>Paste via SendInput. shiftInsert=false → Ctrl+V, true → Shift+Insert</summary>
    public static void Paste(bool shiftInsert)
    {
        // Modifier down first and up last, so the key is pressed while it is held.
        var mod = shiftInsert ? (ushort)0x10 : (ushort)0x11;     // Shift : Ctrl
        var key = shiftInsert ? (ushort)0x2D : (ushort)0x56;     // Insert : V
        var inputs = new List<Native.INPUT>(4);
        inputs.Add(Key(mod, true));
        inputs.Add(Key(key, true));
        inputs.Add(Key(key, false));
        inputs.Add(Key(mod, false));
        Send(inputs);
    }

    /// <summary>Ctrl+C.</summary>
    public static void Copy()
    {
        var inputs = new List<Native.INPUT>(4);
        inputs.Add(Key(0x11, true));  // Ctrl
        inputs.Add(Key(0x43, true));  // C
        inputs.Add(Key(0x43, false));
        inputs.Add(Key(0x11, false));
        Send(inputs);
    }

    /// <summary>One hook key forwarded.
    /// <paramref name="vk"/> is 231 for a KEYEVENTF_UNICODE 'key', in which case
    /// <paramref name="scan"/> is the UTF-16 unit. The release and extended
    /// bits are taken from the physical key's LLKHF_* flags.</summary>
    public static unsafe void ReplayKey(uint vk, uint scan, uint flags)
    {
        bool up   = (flags & Native.LLKHF_UP)       != 0;
        bool ext  = (flags & Native.LLKHF_EXTENDED) != 0;
        Native.INPUT i;
        // VK_PACKET is 231, the Unicode pseudo-key. Its character is in scan, so it is rebuilt as
        // Unicode input.
        if (vk == Native.VK_PACKET)
        {
            i = Unicode((char)scan, !up, Replay);
        }
        else
        {
            i = new Native.INPUT
            {
                type = Native.INPUT_KEYBOARD,
                ki = new Native.KEYBDINPUT
                {
                    wVk = (ushort)vk, wScan = (ushort)scan,
                    dwFlags = (up ? Native.KEYEVENTF_KEYUP : 0)
                            | (ext ? Native.KEYEVENTF_EXTENDEDKEY : 0),
                    dwExtraInfo = Replay,
                },
            };
        }
        // Sent alone, outside Send's chunking, tagged Replay rather than Self.
        Native.SendInput(1, &i, sizeof(Native.INPUT));
    }
}
