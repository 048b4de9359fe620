using System;
using System.Runtime.InteropServices;

namespace MK11AccessKit.Core;

/// <summary>
/// Keyboard polling for the mod's own keys. Each key is asked once a frame, so Pressed compares
/// with the state seen on the previous ask.
/// </summary>
internal static class Hotkeys
{
    static readonly bool[] WasDown = new bool[256];

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>True once, on the frame the key goes down.</summary>
    public static bool Pressed(int vk)
    {
        bool down = Held(vk);
        bool was = WasDown[vk & 0xFF];
        WasDown[vk & 0xFF] = down;
        return down && !was;
    }

    public static bool Held(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>The game has the foreground window, so a key pressed in another program is not ours.</summary>
    public static bool AppHasFocus()
    {
        nint hwnd = GetForegroundWindow();
        if (hwnd == nint.Zero) return false;
        GetWindowThreadProcessId(hwnd, out uint pid);
        return pid == (uint)Environment.ProcessId;
    }
}
