/*
 * Windows Forms pieces for a locked kiosk. They are a topmost borderless cover that refuses to
 * close until a static flag allows it, and a base modal dialog whose countdown cancels it, used by
 * a text prompt and a teacher settings menu. Each dialog has a static Ask method that builds it,
 * shows it modally over an owner, turns the outcome into a return value and disposes it.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// Cover painted on the monitor while the kiosk isn't showing (during app restart).
class CoverForm : Form
{
    /// <summary>
    /// Shared by every cover. While it is false, closes are cancelled except during a Windows
    /// shutdown, so it must be set before any cover is closed.
    /// </summary>
    public static bool AllowClose;
    public CoverForm(Rectangle bounds)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds; // physical px via DpiMode=PerMonitorV2
        TopMost = true; ShowInTaskbar = false;
        BackColor = Color.FromArgb(0x1F, 0x3A, 0x68);
        Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White, Font = new Font("Segoe UI", 28F, FontStyle.Bold), Text = "📚 עמדת למידה",
            RightToLeft = RightToLeft.Yes });
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!AllowClose && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }
}

/// Small modal dialog: fixed size, RTL, big buttons, timed auto-cancel (resets on input).
class SmallDialog : Form
{
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread and can close the form directly.
    /// </summary>
    readonly Timer autoClose = new Timer();

    protected SmallDialog(string title, int w, int h, int seconds)
    {
        Text = title;
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(Program.S(w), Program.S(h));
        Font = new Font("Segoe UI", 12F);
        autoClose.Interval = seconds * 1000;
        // Stopping first keeps the timer from ticking again while the form closes.
        autoClose.Tick += delegate { autoClose.Stop(); DialogResult = DialogResult.Cancel; Close(); };
        // The countdown starts when the dialog becomes visible, not when it is constructed.
        Shown += delegate { autoClose.Start(); };
        KeyPreview = true;
        // KeyPreview lets the form see keys aimed at its child controls, and each key press
        // restarts the full interval; mouse clicks do not reset it.
        KeyDown += delegate { autoClose.Stop(); autoClose.Start(); };
    }

    protected static Rectangle R(int x, int y, int w, int h) { return new Rectangle(Program.S(x), Program.S(y), Program.S(w), Program.S(h)); }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed together with the form.
        if (disposing) autoClose.Dispose();
        base.Dispose(disposing);
    }
}

/// Modal text input.
class InputDialog : SmallDialog
{
    readonly TextBox box = new TextBox();

    InputDialog(string title, string prompt, string initial, bool password, string okText)
        : base(title, 360, 170, 30)
    {
        var lbl = new Label { Text = prompt, AutoSize = true, Location = new Point(Program.S(20), Program.S(18)) };
        box.UseSystemPasswordChar = password; box.Text = initial; box.Bounds = R(20, 55, 320, 36);
        box.Font = new Font("Segoe UI", 16F); box.MaxLength = 30;
        var ok = new Button { Text = okText, DialogResult = DialogResult.OK, Bounds = R(190, 115, 150, 40) };
        var cancel = new Button { Text = "ביטול", DialogResult = DialogResult.Cancel, Bounds = R(20, 115, 150, 40) };
        Controls.AddRange(new Control[] { lbl, box, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
        Shown += delegate { box.Focus(); box.SelectAll(); };
    }

    /// <summary>
    /// Returns the typed text on OK and null on Cancel, Esc, closing the window or the 30-second
    /// timeout, so an empty answer and no answer can be told apart.
    /// </summary>
    public static string Ask(IWin32Window owner, string title, string prompt, string initial, bool password, string okText)
    {
        using (var d = new InputDialog(title, prompt, initial, password, okText))
            return d.ShowDialog(owner) == DialogResult.OK ? d.box.Text : null;
    }
}

/// Teacher menu: class code, exit, or return.
class AdminDialog : SmallDialog
{
    public enum Choice { Cancel, Exit, SaveClass }
    Choice choice = Choice.Cancel;
    readonly TextBox box = new TextBox();

    AdminDialog(string currentClass) : base("הגדרות מורה · גרסה " + Program.Version, 420, 230, 60)
    {
        var lbl = new Label { Text = "קוד כיתה (ריק = בלי שליטת מורה):", AutoSize = true, Location = new Point(Program.S(20), Program.S(18)) };
        box.Text = currentClass; box.Bounds = R(20, 52, 200, 36);
        box.Font = new Font("Segoe UI", 16F); box.MaxLength = 10;
        var save = new Button { Text = "שמירת קוד כיתה", Bounds = R(230, 50, 170, 40) };
        save.Click += delegate { choice = Choice.SaveClass; Close(); };
        var exit = new Button { Text = "יציאה מהתוכנה", Bounds = R(20, 120, 380, 44), BackColor = Color.FromArgb(0xC0, 0x39, 0x2B), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        exit.Click += delegate { choice = Choice.Exit; Close(); };
        var cancel = new Button { Text = "חזרה לתוכנה", DialogResult = DialogResult.Cancel, Bounds = R(20, 175, 380, 40) };
        Controls.AddRange(new Control[] { lbl, box, save, exit, cancel });
        // Enter triggers the save choice and Esc the return button.
        AcceptButton = save; CancelButton = cancel;
    }

    /// <summary>
    /// The ShowDialog result is ignored; choice stays Cancel unless save or exit was clicked, so
    /// Esc, closing the window and the 60-second timeout all give Cancel.
    /// </summary>
    public static Choice Ask(IWin32Window owner, string currentClass, out string newClass)
    {
        using (var d = new AdminDialog(currentClass))
        {
            d.ShowDialog(owner);
            // Filled for every outcome, with all non-digits removed: "12a-3" becomes "123".
            newClass = Regex.Replace(d.box.Text, @"\D", "");
            return d.choice;
        }
    }
}
