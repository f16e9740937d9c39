/*
 * Temporarily removes the keyboard shortcuts that switch on sticky, toggle, filter and mouse keys,
 * and later writes back the original settings. DisableHotkeys reads each setting and, only where
 * the feature itself is off and its shortcut is on, writes a copy without the shortcut flag. It
 * keeps the original struct together with a saved flag, and Restore writes back only the originals
 * whose flag is set.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// Sticky/Filter/Mouse keys off while the lock is up (Shift x5, drag-to-pointer etc).
class StickyKeys
{
    /// <summary>
    /// Sequential layout mirrors the native structs; cbSize must hold the struct size before a get
    /// call fills the rest.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct FK { public uint cbSize, dwFlags, iWaitMSec, iDelayMSec, iRepeatMSec, iBounceMSec; }
    [StructLayout(LayoutKind.Sequential)] struct MK { public uint cbSize, dwFlags, iMaxSpeed, iTimeToMaxSpeed, iCtrlSpeed, dwReserved1, dwReserved2; }
    [StructLayout(LayoutKind.Sequential)] struct SK { public uint cbSize, dwFlags; }
    const uint ON = 1, HOTKEY = 4;
    SK sticky, toggle; MK mouse; bool savedMouse;
    [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint action, uint size, ref MK p, uint winIni);
    FK filter; bool savedSticky, savedToggle, savedFilter;

    /// <summary>
    /// One overload per struct type, because the parameter is passed by reference as that exact
    /// struct.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint action, uint size, ref SK p, uint winIni);
    [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint action, uint size, ref FK p, uint winIni);

    public static StickyKeys DisableHotkeys()
    {
        var s = new StickyKeys();
        try
        {
            s.savedSticky = Off(58, 59, out s.sticky); // SPI_GETSTICKYKEYS / SET
            s.savedToggle = Off(52, 53, out s.toggle); // SPI_GET/SETTOGGLEKEYS
            // Filter keys: only strip the shortcut (hold-forever repeat), leave the filter itself.
            s.filter.cbSize = (uint)Marshal.SizeOf(typeof(FK));
            // Changes filter keys only when the feature is off and its shortcut is enabled; when
            // filter keys are on, nothing is touched.
            if (SystemParametersInfo(50, s.filter.cbSize, ref s.filter, 0) && (s.filter.dwFlags & ON) == 0 && (s.filter.dwFlags & HOTKEY) != 0)
            { FK f = s.filter; f.dwFlags &= ~HOTKEY; s.savedFilter = SystemParametersInfo(51, f.cbSize, ref f, 0); }
            // Mouse keys (Shift+Alt+NumLock drives pointer from keyboard without a mouse)
            s.mouse.cbSize = (uint)Marshal.SizeOf(typeof(MK));
            if (SystemParametersInfo(54, s.mouse.cbSize, ref s.mouse, 0) && (s.mouse.dwFlags & ON) == 0 && (s.mouse.dwFlags & HOTKEY) != 0)
            { MK m = s.mouse; m.dwFlags &= ~HOTKEY; s.savedMouse = SystemParametersInfo(55, m.cbSize, ref m, 0); }
        }
        catch (Exception ex) { Program.Log("sticky keys: " + ex.Message); }
        return s;
    }

    /// <summary>
    /// Returns true only when the change was written, which is what marks it for Restore. Example:
    /// flags ON|HOTKEY (5) returns false and leaves the setting alone; flags HOTKEY (4) writes 0
    /// and returns true.
    /// </summary>
    static bool Off(uint get, uint set, out SK orig)
    {
        orig = new SK { cbSize = (uint)Marshal.SizeOf(typeof(SK)) };
        if (!SystemParametersInfo(get, orig.cbSize, ref orig, 0)) return false;
        if ((orig.dwFlags & ON) != 0 || (orig.dwFlags & HOTKEY) == 0) return false;
        SK off = orig; off.dwFlags &= ~HOTKEY;
        return SystemParametersInfo(set, off.cbSize, ref off, 0);
    }

    public void Restore()
    {
        try
        {
            if (savedSticky) SystemParametersInfo(59, sticky.cbSize, ref sticky, 0);
            if (savedToggle) SystemParametersInfo(53, toggle.cbSize, ref toggle, 0);
            if (savedFilter) SystemParametersInfo(51, filter.cbSize, ref filter, 0);
            if (savedMouse) SystemParametersInfo(55, mouse.cbSize, ref mouse, 0);
            // Clearing the flags makes a second Restore call do nothing.
            savedSticky = savedToggle = savedFilter = savedMouse = false;
        }
        catch { }
    }
}
