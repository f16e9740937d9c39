/*
 * Installs a low-level keyboard hook that discards window-switching and system key combinations
 * and turns three key combinations into callbacks. Callback tracks Ctrl and Shift itself from the
 * key events it sees, checks the blocked set first, then the hotkeys, and passes every other key
 * to the next hook.
 */
using System;
using System.Windows.Forms;

/// Low-level hook: swallows Alt+Tab/Alt+F4/Super, fires hotkeys on keydown.
static class KeyboardBlocker
{
    const int WH_KEYBOARD_LL = 13;
    const int VK_TAB = 0x09, VK_ESCAPE = 0x1B, VK_F4 = 0x73, VK_F5 = 0x74, VK_LEFT = 0x25,
        VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_CONTROL = 0x11, VK_SHIFT = 0x10, VK_Q = 0x51;
    const int LLKHF_ALTDOWN = 0x20;

    static IntPtr hook = IntPtr.Zero;
    static bool ctrlDown, shiftDown;
    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable while the hook
    /// is installed.
    /// </summary>
    static Native.LowLevelKeyboardProc proc = Callback;
    public static Action ExitHotkey;   // Ctrl+Shift+Q
    public static Action ReloadHotkey; // F5
    public static Action BackHotkey;   // Alt+Left

    public static void Install()
    {
        if (hook != IntPtr.Zero) return;
        hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
        if (hook == IntPtr.Zero) Program.Log("keyboard hook failed: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
    }

    public static void Uninstall()
    {
        if (hook == IntPtr.Zero) return;
        Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero;
    }

    /// <summary>
    /// Modifier state changes only on key events the hook sees; if a release is missed, this clears
    /// a stuck Ctrl or Shift.
    /// </summary>
    public static void ResetModifiers() { ctrlDown = shiftDown = false; }

    static void Fire(Action a, bool down) { if (down && a != null) a(); }

    static IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode < 0) return Native.CallNextHookEx(hook, nCode, wParam, lParam);

        int vk = System.Runtime.InteropServices.Marshal.ReadInt32(lParam);
        // The hook struct holds the key code at offset 0 and its flags field at offset 8.
        int flags = System.Runtime.InteropServices.Marshal.ReadInt32(lParam, 8);
        bool alt = (flags & LLKHF_ALTDOWN) != 0;
        bool down = (int)wParam == Native.WM_KEYDOWN || (int)wParam == Native.WM_SYSKEYDOWN;

        // Updated on both press and release, so the flag is true only between a press and its
        // release.
        if (vk == VK_CONTROL || vk == 0xA2 || vk == 0xA3) ctrlDown = down; // 162/163
        if (vk == VK_SHIFT || vk == 0xA0 || vk == 0xA1) shiftDown = down;  // 160/161
        bool ctrl = ctrlDown, shift = shiftDown;

        // Block: Alt+Tab/Alt+Esc/Alt+F4, any Win key, Ctrl+Esc
        bool block = vk == VK_LWIN || vk == VK_RWIN
            || (alt && (vk == VK_TAB || vk == VK_ESCAPE || vk == VK_F4))
            || (ctrl && vk == VK_ESCAPE);
        // Returning non-zero swallows the key, so both the press and the release of a blocked key
        // are dropped.
        if (block) return (IntPtr)1;

        // Hotkeys are swallowed on press and release, but Fire runs the action only on the press,
        // so one keystroke fires once.
        if (ctrl && shift && vk == VK_Q) { Fire(ExitHotkey, down); return (IntPtr)1; }
        // Alt+F5 and Ctrl+F5 do not match here and reach the next hook.
        if (vk == VK_F5 && !alt && !ctrl) { Fire(ReloadHotkey, down); return (IntPtr)1; }
        if (vk == VK_LEFT && alt) { Fire(BackHotkey, down); return (IntPtr)1; }

        return Native.CallNextHookEx(hook, nCode, wParam, lParam);
    }
}
