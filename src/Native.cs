/*
 * Declares, as P/Invoke externs with no logic of their own, the Win32 calls and key-message values
 * that a low-level keyboard hook and a guard keeping a window in the foreground are built on.
 */
using System;
using System.Runtime.InteropServices;

/// user32/kernel32 imports for the keyboard hook and the focus guard.
static class Native
{
    /// <summary>
    /// These are the wParam values a low-level keyboard hook gets for a key press; Windows sends
    /// WM_SYSKEYDOWN instead of WM_KEYDOWN while Alt is held or for F10.
    /// </summary>
    public const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;

    /// <summary>
    /// A delegate handed to SetWindowsHookEx must stay referenced from managed code while the hook
    /// is installed, or the collector can free it while Windows still calls it.
    /// </summary>
    public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
    /// <summary>
    /// A true fAttach joins the two threads' input state and false undoes it, so each attach needs
    /// a matching detach.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    /// <summary>
    /// With a null name it returns the handle of the running program's own module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string lpModuleName);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
}
