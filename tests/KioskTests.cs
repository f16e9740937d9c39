/*
 * Checks the kiosk's lock-down without a class: a full-screen, topmost start, the site whitelist
 * and download refusal, the low-level keyboard hook, the exit-code lockout and refusal of a plain
 * close. The keyboard test calls the hook's callback directly with hand-built key records, so no
 * hook is installed and no real key is pressed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

public class KioskTests
{
    [Fact]
    public void StartsFullScreenOnTopAndOpensHomePage()
    {
        Kiosk.Run(f =>
        {
            Assert.True(f.TopMost);
            Assert.Equal(Screen.PrimaryScreen.Bounds, f.Bounds);
            Assert.Equal(Kiosk.Home, Kiosk.Web(f).CoreWebView2.Source);
            Assert.True(Kiosk.Web(f).Visible);
        });
    }

    [Fact]
    public void WhitelistRefusesOtherSitesAndDownloads()
    {
        Kiosk.Run(f =>
        {
            var core = Kiosk.Web(f).CoreWebView2;
            // Outside the whitelist, so the page stays home; 723 is a subdomain of the home site
            // and loads, and a blob address is judged by the origin inside it.
            core.Navigate("https://games.example/");
            Kiosk.Settle();
            Assert.Equal(Kiosk.Home, core.Source);
            Assert.Equal("⚠ האתר הזה לא פתוח בתוכנה", Kiosk.Notice(f));

            core.Navigate("https://maps.lessons-site.example/a");
            Kiosk.Pump(() => core.Source == "https://maps.lessons-site.example/a");
            core.Navigate("blob:https://kiosk-pages.example/1234");
            Kiosk.Pump(() => core.Source == "blob:https://kiosk-pages.example/1234");
            core.Navigate("blob:https://games.example/1234");
            Kiosk.Settle();
            Assert.Equal("blob:https://kiosk-pages.example/1234", core.Source);

            // a popup to an allowed page loads in the same window
            core.Follow("https://kiosk-pages.example/p", true, false);
            Kiosk.Pump(() => core.Source == "https://kiosk-pages.example/p");

            // No Settle is needed, because a download request raises DownloadStarting at once,
            // inside the call.
            core.Follow("https://kiosk-pages.example/f.zip", false, true);
            Assert.Equal("⚠ אי אפשר להוריד קבצים בתוכנה", Kiosk.Notice(f));

            // History is home, maps page, kiosk blob, popup page, so back lands on the kiosk blob.
            Kiosk.Call(f, "GoBack");
            Kiosk.Pump(() => core.Source == "blob:https://kiosk-pages.example/1234");
        });
    }

    static IntPtr Key(int vk, int msg, int flags = 0)
    {
        var proc = (Native.LowLevelKeyboardProc)typeof(KeyboardBlocker).GetField("proc", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        IntPtr p = Marshal.AllocHGlobal(24); // KBDLLHOOKSTRUCT
        try
        {
            for (int o = 0; o < 24; o += 4) Marshal.WriteInt32(p, o, 0);
            // vkCode sits at offset 0 and flags at 8; scanCode and time follow as four-byte
            // fields, then the pointer-sized dwExtraInfo at 16, giving 24 bytes on 64-bit.
            Marshal.WriteInt32(p, 0, vk); Marshal.WriteInt32(p, 8, flags);
            // nCode 0 is HC_ACTION, so the hook acts on the key; 1 means swallowed, and passed-on
            // keys give zero here.
            return proc(0, (IntPtr)msg, p);
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    [Fact]
    public void KeyboardHookSwallowsSwitchKeysAndFiresExitOncePerPress()
    {
        // 0x101 is WM_KEYUP and 0x20 is the LLKHF_ALTDOWN flag.
        const int Down = Native.WM_KEYDOWN, SysDown = Native.WM_SYSKEYDOWN, Up = 0x101, Alt = 0x20;
        int fired = 0;
        KeyboardBlocker.ResetModifiers();
        KeyboardBlocker.ExitHotkey = () => fired++;
        try
        {
            Assert.Equal((IntPtr)1, Key(0x09, SysDown, Alt));   // Alt+Tab
            Assert.Equal((IntPtr)1, Key(0x73, SysDown, Alt));   // Alt+F4
            Assert.Equal((IntPtr)1, Key(0x5B, Down));           // Win
            Assert.Equal((IntPtr)1, Key(0x5B, Up));
            Assert.Equal(IntPtr.Zero, Key(0x09, Down));         // plain Tab is passed on

            // The hook tracks modifiers from its own key events, so ResetModifiers at start and
            // end keeps state from leaking between tests.
            Key(0xA2, Down); Key(0xA0, Down);                   // left Ctrl, left Shift
            Assert.Equal((IntPtr)1, Key(0x51, Down));
            Assert.Equal((IntPtr)1, Key(0x51, Up));
            Assert.Equal(1, fired);
            Key(0xA0, Up);
            Assert.Equal(IntPtr.Zero, Key(0x51, Down));         // Ctrl+Q alone is a plain key
            Assert.Equal((IntPtr)1, Key(0x1B, Down));           // Ctrl+Esc
            Key(0xA2, Up);
            // Ctrl+Esc is swallowed without firing, so the count stays at the one Ctrl+Shift+Q
            // press.
            Assert.Equal(1, fired);
        }
        finally { KeyboardBlocker.ExitHotkey = null; KeyboardBlocker.ResetModifiers(); }
    }

    [Fact]
    public void ThreeWrongExitCodesLockThePromptForAMinute()
    {
        Kiosk.Run(f =>
        {
            // Answer comes first because the dialog is modal and AskExitCode blocks until it
            // closes.
            Kiosk.Answer("1111"); Kiosk.Call(f, "AskExitCode");
            Assert.Equal("⚠ קוד שגוי", Kiosk.Notice(f));
            Kiosk.Answer("2222"); Kiosk.Call(f, "AskExitCode");
            Kiosk.Answer("3333"); Kiosk.Call(f, "AskExitCode");
            Assert.Equal("⚠ קוד שגוי 3 פעמים. נעול לדקה", Kiosk.Notice(f));
            // 55 s rather than 60 leaves room for time spent since the lockout began.
            Assert.True(Kiosk.Get<DateTime>(f, "lockoutUntil") > DateTime.Now.AddSeconds(55));
            Kiosk.Call(f, "AskExitCode");   // no prompt while locked out
            Assert.StartsWith("⚠ נסו שוב בעוד", Kiosk.Notice(f));
        });
    }

    [Fact]
    public void CloseThatIsNotAnExitIsRefused()
    {
        Kiosk.Run(f =>
        {
            f.Close();
            Kiosk.Settle();
            Assert.False(f.IsDisposed);
            Assert.True(f.Visible);
        });
    }
}
