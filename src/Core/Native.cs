/*
 * Declares the Win32 constants, structures and imports that the keyboard engine, the hook, the
 * injector and the clipboard code call. It holds no state. Constants and structures mirror the
 * Win32 headers, so their values and field order must stay as they are. Both hook delegates are
 * called back on the message loop of the thread that installed them, so that thread must keep
 * running GetMessageW, and each delegate must stay referenced while the hook is in place.
 */
using System.Runtime.InteropServices;

namespace Shorthand.Core;

/// <summary>The Win32 calls the engine, the injector, the clipboard and the windows make.</summary>
public static unsafe class Native
{
    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;
    public const uint LLKHF_EXTENDED = 0x01, LLKHF_UP = 0x80;
    /// <summary>
    /// The vkCode reported for input sent with KEYEVENTF_UNICODE; Engine reads the character from
    /// the scan code instead.
    /// </summary>
    public const uint VK_PACKET = 0xE7;

    /// <summary>
    /// Hook ids for SetWindowsHookExW; passing thread 0 there makes the hook cover every thread on
    /// the desktop.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    /// <summary>
    /// WM_QUIT makes GetMessageW return 0, ending Engine's loop; Engine's private reload message is
    /// WM_APP + 1.
    /// </summary>
    public const uint WM_QUIT = 0x0012, WM_HOTKEY = 0x0312, WM_APP = 0x8000;
    public const uint WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
    /// <summary>
    /// ORed into the hotkey modifiers so a held shortcut posts WM_HOTKEY once rather than on every
    /// repeat.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// Out of context, the WinEvent callback runs on the installing thread's message loop and not
    /// inside other processes.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003, WINEVENT_OUTOFCONTEXT = 0;

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        /// <summary>
        /// KeyboardHook compares this with Injector.Self to let Shorthand's own input pass.
        /// </summary>
        public nuint dwExtraInfo;
    }

    /// <summary>
    /// Win32's INPUT is a type and a union whose largest member, MOUSEINPUT, is 8 bytes longer
    /// than KEYBDINPUT on 32- and 64-bit alike; the padding gives SendInput the size it checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
        readonly uint _mouse1, _mouse2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        /// <summary>
        /// For WM_HOTKEY this is the id given to RegisterHotKey, which Engine casts to int.
        /// </summary>
        public nuint wParam;
        public nint lParam;
        public uint time;
        public int x, y;
    }

    /// <summary>
    /// A nonzero return from the keyboard hook swallows the event; otherwise the result of
    /// CallNextHookEx is passed on.
    /// </summary>
    public delegate nint HookProc(int code, nint wParam, nint lParam);
    public delegate void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time);

    // -- keyboard input
    [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint count, INPUT* inputs, int size);
    [DllImport("user32.dll")] public static extern uint MapVirtualKeyExW(uint code, uint mapType, nint layout);
    /// <summary>
    /// The high bit, which makes the short negative, is set while the key is down; Engine's Down
    /// tests for below 0.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    /// <summary>
    /// The low bit is the toggle state; Engine reads it for Caps Lock.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] public static extern nint GetKeyboardLayout(uint thread);
    /// <summary>
    /// Returns how many UTF-16 units were written; Engine keeps the text only when that count is
    /// above 0.
    /// </summary>
    [DllImport("user32.dll")] public static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, char* buffer, int size, uint flags, nint layout);

    // -- hooks, shortcuts and the message loop
    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] public static extern bool UnhookWinEvent(nint hook);
    /// <summary>
    /// Returns above 0 for a message, 0 for WM_QUIT and -1 on error, so Engine's loop ends on
    /// either of the last two.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool PostThreadMessageW(uint thread, uint msg, nuint wParam, nint lParam);
    /// <summary>
    /// With no window, WM_HOTKEY goes to the registering thread's queue, so Engine registers and
    /// unregisters on its keyboard thread.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();

    // -- windows and processes
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
    [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("kernel32.dll")] public static extern nint OpenProcess(uint access, bool inherit, uint process);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll")] public static extern bool OpenProcessToken(nint process, uint access, out nint token);
    /// <summary>
    /// TokenElevation fills one DWORD, hence an int and a size of 4.
    /// </summary>
    [DllImport("advapi32.dll")] public static extern bool GetTokenInformation(nint token, int cls, out int value, int size, out int returned);

    // -- clipboard and global memory
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterClipboardFormatW(string name);
    /// <summary>
    /// Only one window can hold the clipboard open; every successful open needs a CloseClipboard.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] public static extern bool CloseClipboard();
    [DllImport("user32.dll")] public static extern bool EmptyClipboard();
    [DllImport("user32.dll")] public static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll")] public static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] public static extern nint SetClipboardData(uint format, nint data);
    [DllImport("kernel32.dll")] public static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] public static extern nint GlobalFree(nint mem);
    [DllImport("kernel32.dll")] public static extern nint GlobalLock(nint mem);
    [DllImport("kernel32.dll")] public static extern bool GlobalUnlock(nint mem);
    [DllImport("kernel32.dll")] public static extern nuint GlobalSize(nint mem);
}
