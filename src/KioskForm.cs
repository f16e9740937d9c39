/*
 * Runs a full-screen, top-most browser whose navigation is limited to a host whitelist, and
 * switches between that browser, a second slides view and a lock panel according to a class state
 * object streamed from a Firebase Realtime Database path keyed by the class code. OnLoad starts
 * the protections, initialises WebView2 with up to three attempts, then StartClassControl opens
 * the stream. Each state update or one-second timer tick runs ApplyState, which handles quit,
 * update, free-mode, go, message and lesson commands and sets the lock, while UpdateView decides
 * which layer is visible. Presence is PUT to the database every 20 seconds and after navigations,
 * and the returned server timestamp maintains serverOffset so timed commands compare against
 * server time. A 400 ms Guard tick keeps the windows on top and takes back focus, and the form
 * cancels every close until an exit code unlocks it, a restart is launched or Windows shuts down.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Full-screen kiosk form: whitelisted browser, lesson view, lock screen driven by the class state
/// in Firebase, exit-code prompt, hotkeys and a focus guard.
/// </summary>
internal class KioskForm : Form
{
    static readonly string[] BaseHosts = { "lessons-site.example", "kiosk-pages.example" };
    const string HomeUrl = "https://www.lessons-site.example/";

    // Teacher exit code: PBKDF2 of the code, salt "briletra-master-v2", 200 000 iterations, 32 bytes, hex.
    const string ExitCodeHash = "REPLACE_WITH_MASTER_EXIT_CODE_HASH";

    // Firebase Realtime Database used for live lesson control and presence.
    static readonly string DbUrl = Program.Setting("DbUrl", "https://your-project-id-default-rtdb.europe-west1.firebasedatabase.app");
    /// <summary>
    /// Prefix that every lesson-view navigation except about:blank must start with; ShowSlide
    /// appends "view.html#deck/slide/total" to it.
    /// </summary>
    const string SlidesBase = "https://kiosk-pages.example/kiosk-update/slides/";
    /// <summary>
    /// Under HKCU this key holds ClassCode and FreeUntil; under HKLM it is read for ClassCode and
    /// ExitHash.
    /// </summary>
    const string RegKey = @"Software\BrileTra";
    /// <summary>
    /// SetTaskManager sets DisableTaskMgr here as DWORD 1 to disable Task Manager and deletes the
    /// value to enable it again.
    /// </summary>
    const string PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    /// <summary>
    /// AutoStartConfigured looks for a "BrileTra" value under this key in HKCU and HKLM.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Injected into every document of the main browser before page scripts run: print becomes a
    /// no-op, the file-picker APIs are pinned to undefined as non-configurable, and file inputs are
    /// blocked on capture-phase clicks, through click() and through showPicker(). Each step has its
    /// own try so one missing API does not stop the rest.
    /// </summary>
    const string GuardScript = @"(function(){
try{window.print=function(){};}catch(e){}
['showOpenFilePicker','showSaveFilePicker','showDirectoryPicker'].forEach(function(n){try{Object.defineProperty(window,n,{value:undefined,configurable:false});}catch(e){}});
function isFile(t){return !!t&&t.tagName==='INPUT'&&String(t.type).toLowerCase()==='file';}
window.addEventListener('click',function(e){var t=e.composedPath?e.composedPath()[0]:e.target;if(isFile(t)||isFile(e.target)){e.preventDefault();e.stopImmediatePropagation();}},true);
try{var c=HTMLInputElement.prototype.click;HTMLInputElement.prototype.click=function(){if(isFile(this))return;return c.apply(this,arguments);};}catch(e){}
try{var p=HTMLInputElement.prototype.showPicker;if(p)HTMLInputElement.prototype.showPicker=function(){if(isFile(this))return;return p.apply(this,arguments);};}catch(e){}
})();";
    /// <summary>
    /// 24 hours in milliseconds: the length of the signed offline free-mode window written by
    /// SaveFree and the upper bound LoadFree accepts.
    /// </summary>
    const long FreeOfflineMs = 86400000L;

    readonly WebView2 web;
    /// <summary>
    /// Standby layer filling the client area; it holds lockText and the name panel and is shown by
    /// UpdateView only when no lesson or pinned page overrides the lock.
    /// </summary>
    readonly Panel lockPanel;
    readonly Label lockText;
    readonly Panel namePanel;
    readonly TextBox nameBox;
    readonly Label nameStatus;
    /// <summary>
    /// Teacher message bar; HandleMsg shows it and Guard hides it once msgUntil passes, even
    /// between state updates.
    /// </summary>
    readonly Label msgBar;
    readonly Label notice;
    readonly Label timeLabel;
    readonly Button nameBtn;
    readonly Panel nameHolder;
    readonly List<Button> navButtons;
    /// <summary>
    /// One CoverForm per non-primary screen, rebuilt by BuildCovers when the display layout
    /// changes.
    /// </summary>
    readonly List<Form> covers;
    readonly Timer noticeTimer;
    readonly Timer guardTimer;
    /// <summary>
    /// Every 20 s; besides reporting presence, each push refreshes serverOffset.
    /// </summary>
    readonly Timer presenceTimer;
    /// <summary>
    /// Every second, so time-based items (the until countdown, quit and command ages) are
    /// re-evaluated even when no new state arrives.
    /// </summary>
    readonly Timer stateTimer;
    readonly Label lessonLabel;

    /// <summary>
    /// Stays null when CreateLessonWeb fails; every user checks it and its CoreWebView2 for null,
    /// and slides lessons are then not shown.
    /// </summary>
    WebView2 lessonWeb;
    readonly Timer hookTimer;
    readonly Timer updateTimer;
    /// <summary>
    /// updating keeps checks from overlapping; updatePending is set once a build is staged;
    /// updateForced comes from the teacher's "upd" command and makes ApplyUpdateIfQuiet restart at
    /// once.
    /// </summary>
    bool updating;
    bool updatePending;
    bool updateForced;

    /// <summary>
    /// The current stream; its callbacks compare against this field so events from a stopped stream
    /// are dropped.
    /// </summary>
    FirebaseStream stream;
    /// <summary>
    /// Guard treats foreground windows of this process (dialogs included) as its own.
    /// </summary>
    readonly int myPid;
    /// <summary>
    /// Used by HandleQuit to ignore quits issued before this run started and by ApplyUpdateIfQuiet
    /// to restart freely during the first 3 minutes.
    /// </summary>
    readonly Stopwatch uptime = Stopwatch.StartNew();
    /// <summary>
    /// 16 hex characters; keys the per-PC entries "ov", "free" and "quit" in the class state and
    /// the presence path.
    /// </summary>
    readonly string machineId;
    /// <summary>
    /// Null both before the first state arrives and when the database returns null for the class;
    /// stateLoaded tells the two apart.
    /// </summary>
    Dictionary<string, object> classState;
    /// <summary>
    /// Replaced as a whole on each ApplyState from the "sites" list, so a removed site stops being
    /// allowed on the next state.
    /// </summary>
    List<string> extraHosts = new List<string>();
    StickyKeys sticky;
    string classCode = "";
    string studentName = "";
    /// <summary>
    /// From the state's "xh"; empty means no class exit code is accepted.
    /// </summary>
    string classExitHash = "";
    /// <summary>
    /// stateLoaded turns true with the first state JSON, offsetKnown with the first server time,
    /// and everConnected suppresses the no-connection lock once any data has arrived.
    /// </summary>
    bool stateLoaded, offsetKnown, everConnected;
    /// <summary>
    /// pushing allows one presence PUT at a time; unlocked marks a completed exit and stops all
    /// handlers; restarting lets OnFormClosing allow the close; webFailed forces the lock after
    /// WebView2 failed three times.
    /// </summary>
    bool pushing, unlocked, restarting, webFailed;
    bool dialogOpen;
    /// <summary>
    /// Failed exit-code entries; the third resets it to 0 and sets a 60-second lockout.
    /// </summary>
    int wrongTries;
    DateTime lockoutUntil = DateTime.MinValue;
    /// <summary>
    /// Milliseconds added to the local epoch clock to estimate server time; positive when the
    /// server clock is ahead.
    /// </summary>
    long serverOffset;
    /// <summary>
    /// lastOpen is the open value last reported in presence; lockWanted is the lock asked for by
    /// SetLocked, which UpdateView can still override for a lesson or pinned page.
    /// </summary>
    bool lastOpen, lockWanted;
    /// <summary>
    /// -1 means no state seen yet for that command, which IsNewCommand treats as the first
    /// sighting.
    /// </summary>
    long lastGoTs = -1, lastQuitTs = -1, lastUpdTs = -1;

    string lessonMode = "";      // "", "slides" or "page"
    /// <summary>
    /// A change of this key triggers a navigation to the pinned page; StartClassControl keeps it
    /// when reconnecting to the same class so the page is not reloaded.
    /// </summary>
    string lessonKey = "";       // "page|url|ts"
    /// <summary>
    /// Non-empty while a page is pinned; it blocks other navigations, popups and Back.
    /// </summary>
    string pinUrl = "";
    /// <summary>
    /// "deck/slide" last sent to the lesson view, compared by ShowSlide to skip repeats.
    /// </summary>
    string shownSlide = "";
    string lessonTitle = "";
    /// <summary>
    /// Mirrors the main browser's mute state so UpdateView only touches it when it changes.
    /// </summary>
    bool mutedWeb;
    string lessonDeck = "";
    /// <summary>
    /// Keeps ApplyPinPage scripts from overlapping while one is awaiting.
    /// </summary>
    bool pinApplying;
    /// <summary>
    /// pinFree is the teacher's current free flag for the pinned book; appliedFree is the value
    /// last applied successfully.
    /// </summary>
    bool pinFree, appliedFree;
    bool freeMode;
    /// <summary>
    /// Epoch milliseconds at which the cached free window ends, or 0 when there is none.
    /// </summary>
    long freeCacheUntil;
    int lessonSlide, lessonTotal;
    /// <summary>
    /// pinPage is -1 when no page is set; appliedPage is the page last driven successfully, and
    /// setting it to -1 forces the next apply to treat the page as changed.
    /// </summary>
    int pinPage = -1, appliedPage = -1;
    /// <summary>
    /// Local-clock expiry of the message bar, derived from server time in HandleMsg.
    /// </summary>
    DateTime msgUntil = DateTime.MinValue;

    /// <summary>
    /// Builds controls and timers only; keyboard blocking, Task Manager policy and timers are
    /// started in OnLoad.
    /// </summary>
    public KioskForm()
    {
        // The process id is read once and the Process object disposed right away.
        using (var me = Process.GetCurrentProcess())
            myPid = me.Id;
        machineId = MachineId();

        web = new WebView2();
        lockPanel = new Panel();
        lockText = new Label();
        nameBox = new TextBox();
        nameStatus = new Label();
        msgBar = new Label();
        notice = new Label();
        timeLabel = new Label();
        navButtons = new List<Button>();
        covers = new List<Form>();
        noticeTimer = new Timer();
        guardTimer = new Timer();
        presenceTimer = new Timer();
        stateTimer = new Timer();
        lessonLabel = new Label();
        hookTimer = new Timer();
        updateTimer = new Timer();

        this.Text = "קיוסק הלמידה";
        this.RightToLeft = RightToLeft.Yes;
        // Borderless, manually positioned over the whole primary screen, top-most and absent from
        // the taskbar.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        this.Bounds = Screen.PrimaryScreen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        this.BackColor = Color.White;
        // If the icon cannot be extracted the form keeps its default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }

        // top bar
        Panel topBar = new Panel { Dock = DockStyle.Top, Height = Program.S(52), BackColor = Color.FromArgb(31, 58, 104) };
        FlowLayoutPanel bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(Program.S(8), Program.S(7), Program.S(8), 0), WrapContents = false, BackColor = Color.Transparent
        };

        Label brand = new Label
        {
            Text = "📚 קיוסק הלמידה", AutoSize = true, ForeColor = Color.White,
            Font = new Font("Segoe UI", 15, FontStyle.Bold), Margin = new Padding(Program.S(6), Program.S(4), Program.S(18), 0)
        };
        bar.Controls.Add(brand);

        // Kept in a list so UpdateView can enable or disable all four together.
        navButtons.Add(MakeButton("🏠 דף הבית", (s, a) => Go(HomeUrl)));
        navButtons.Add(MakeButton("→ אחורה", (s, a) => GoBack()));
        navButtons.Add(MakeButton("קדימה ←", (s, a) => { if (web.CanGoForward) web.GoForward(); }));
        navButtons.Add(MakeButton("⟳ רענון", (s, a) => Reload()));
        foreach (Button b in navButtons) bar.Controls.Add(b);

        // The three labels share one style; their order here is their order in the bar.
        foreach (Label l in new[] { lessonLabel, timeLabel, notice })
        {
            l.AutoSize = true;
            l.ForeColor = Color.FromArgb(255, 214, 102);
            l.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            l.Margin = new Padding(Program.S(18), Program.S(9), 0, 0);
            bar.Controls.Add(l);
        }

        // Opens the same code prompt as the exit hotkey.
        Button exitBtn = MakeButton("🔒 יציאה (מורה)", (s, a) => AskExitCode());
        exitBtn.BackColor = Color.FromArgb(70, 90, 130);
        nameBtn = MakeButton("👤 השם שלי", (s, a) => AskName());
        nameBtn.BackColor = Color.FromArgb(30, 142, 79);

        Panel exitHolder = Holder(exitBtn, 170);
        nameHolder = Holder(nameBtn, 190);
        // Shown only once a class code is set, by OnLoad and StartClassControl.
        nameHolder.Visible = false;
        // The Fill bar is added before the two Left-docked holders, so docking places the holders
        // first and the bar takes the remaining width.
        topBar.Controls.Add(bar);
        topBar.Controls.Add(nameHolder);
        topBar.Controls.Add(exitHolder);

        // "class message" bar between top bar and content
        msgBar.Dock = DockStyle.Top;
        msgBar.Height = Program.S(56);
        msgBar.BackColor = Color.FromArgb(255, 214, 102);
        msgBar.ForeColor = Color.FromArgb(31, 41, 55);
        msgBar.Font = new Font("Segoe UI", 18, FontStyle.Bold);
        msgBar.TextAlign = ContentAlignment.MiddleCenter;
        msgBar.Visible = false;

        lockPanel.Dock = DockStyle.Fill;
        lockPanel.BackColor = Color.FromArgb(238, 242, 250);
        lockPanel.Visible = false;
        lockText.Dock = DockStyle.Fill;
        lockText.TextAlign = ContentAlignment.MiddleCenter;
        lockText.Font = new Font("Segoe UI", 30, FontStyle.Bold);
        lockText.ForeColor = Color.FromArgb(31, 58, 104);

        namePanel = BuildNamePanel();

        lockPanel.Controls.Add(lockText);
        lockPanel.Controls.Add(namePanel);
        // Same docking rule: topBar, added last, docks first at the top, msgBar below it, and web
        // and lockPanel both fill the rest, with z-order deciding which one is seen.
        web.Dock = DockStyle.Fill;
        this.Controls.Add(lockPanel);
        this.Controls.Add(web);
        this.Controls.Add(msgBar);
        this.Controls.Add(topBar);

        // Notify restarts this timer, so the notice clears 3.5 s after the latest message.
        noticeTimer.Interval = 3500;
        noticeTimer.Tick += (s, a) => { notice.Text = ""; noticeTimer.Stop(); };
        guardTimer.Interval = 400;
        guardTimer.Tick += (s, a) => Guard();
        presenceTimer.Interval = 20000;
        presenceTimer.Tick += (s, a) => PushPresence();
        stateTimer.Interval = 1000;
        stateTimer.Tick += (s, a) =>
        {
            // Without state the only check is the free-mode cache: free mode taken from the
            // registry at start must end once its offline window passes without a confirming
            // state.
            if (classState != null) ApplyState();
            else if (freeMode && !stateLoaded && EpochNow() > freeCacheUntil)
            {
                // Free mode could not be confirmed and its offline window has passed: lock now
                SetFreeMode(false);
                SetLocked(true, "אין חיבור לשרת הכיתה.\nמנסה שוב…");
            }
        };
        // the OS occasionally drops the low-level keyboard hook: reinstall it quietly
        hookTimer.Interval = 60000;
        hookTimer.Tick += (s, a) => { if (!unlocked) { KeyboardBlocker.Uninstall(); KeyboardBlocker.Install(); } };
        updateTimer.Interval = 30000;
        // The first check runs 30 s after start; the first tick then switches the interval to one
        // hour for every later check.
        updateTimer.Tick += (s, a) => { updateTimer.Interval = 60 * 60000; CheckUpdate(); };

        // Read before Load so OnLoad can decide whether to start locked.
        classCode = ReadClassCode();
        Load += OnLoad;
        // Puts the cursor in the name box when the window first shows the lock with the name panel
        // and no name is set.
        Shown += (s, a) => { if (lockPanel.Visible && namePanel.Visible && studentName == "") nameBox.Focus(); };
        Activated += (s, a) => KeyboardBlocker.ResetModifiers();
    }

    /// <summary>
    /// Wraps a button in a Left-docked panel of a given width passed through Program.S; the button
    /// fills the panel inside its padding.
    /// </summary>
    static Panel Holder(Button b, int width)
    {
        b.Dock = DockStyle.Fill;
        b.Margin = new Padding(0);
        Panel p = new Panel
        {
            Dock = DockStyle.Left, Width = Program.S(width),
            Padding = new Padding(Program.S(8), Program.S(7), 0, Program.S(7)), BackColor = Color.Transparent
        };
        p.Controls.Add(b);
        return p;
    }

    /// <summary>
    /// Builds the name entry shown at the bottom of the lock panel; the Save button and the Enter
    /// key both go through SetName, and positions are computed on every Resize.
    /// </summary>
    Panel BuildNamePanel()
    {
        Panel p = new Panel { Dock = DockStyle.Bottom, Height = Program.S(260), BackColor = Color.Transparent };

        Label ask = new Label
        {
            Text = "מה השם שלך?", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(31, 58, 104)
        };

        nameBox.Font = new Font("Segoe UI", 20);
        nameBox.Width = Program.S(360);
        // Matches the 30-character cap that SetName applies to pasted or dialog input.
        nameBox.MaxLength = 30;
        nameBox.TextAlign = HorizontalAlignment.Center;

        Button save = new Button
        {
            Text = "שמירה", Width = Program.S(140), Height = Program.S(46), FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand, BackColor = Color.FromArgb(30, 142, 79), ForeColor = Color.White,
            Font = new Font("Segoe UI", 15, FontStyle.Bold)
        };
        save.FlatAppearance.BorderSize = 0;
        save.Click += (s, a) => SetName(nameBox.Text);
        // SuppressKeyPress stops the Return key from reaching the TextBox after the name is saved.
        nameBox.KeyDown += (s, a) => { if (a.KeyCode == Keys.Return) { SetName(nameBox.Text); a.SuppressKeyPress = true; } };

        nameStatus.AutoSize = false;
        nameStatus.TextAlign = ContentAlignment.MiddleCenter;
        nameStatus.Font = new Font("Segoe UI", 14);
        nameStatus.ForeColor = Color.FromArgb(30, 142, 79);

        Label pc = new Label
        {
            Text = "💻 מחשב: " + Environment.MachineName, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 16), ForeColor = Color.FromArgb(107, 114, 128)
        };

        p.Controls.AddRange(new Control[] { ask, nameBox, save, nameStatus, pc });
        p.Resize += (s, a) =>
        {
            // RTL panel: reading order is right to left, so the name field sits to the
            // right of the Save button. ClientSize spans the panel's full width.
            int w = p.ClientSize.Width;
            int gap = Program.S(10);
            // Centres the button, gap and box as one row, e.g. w=1000, box 360, button 140, gap 10
            // gives x=245, the button at 245 and the box at 395.
            int x = (w - nameBox.Width - save.Width - gap) / 2;
            ask.SetBounds(0, 0, w, Program.S(44));
            save.Location = new Point(x, Program.S(52));
            nameBox.Location = new Point(x + save.Width + gap, Program.S(52));
            nameStatus.SetBounds(0, Program.S(112), w, Program.S(36));
            pc.SetBounds(0, Program.S(170), w, Program.S(40));
        };
        return p;
    }

    /// <summary>
    /// TabStop is off so keyboard focus never lands on the bar buttons; each click handler is
    /// supplied by the caller.
    /// </summary>
    Button MakeButton(string text, EventHandler click)
    {
        Button b = new Button
        {
            Text = text,
            AutoSize = true,
            Height = Program.S(38),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(52, 86, 145),
            Font = new Font("Segoe UI", 12),
            Margin = new Padding(Program.S(4), 0, Program.S(4), 0),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        b.FlatAppearance.BorderSize = 0;
        b.Click += click;
        return b;
    }

    // ------------------------------------------------------------------ startup

    async void OnLoad(object sender, EventArgs e)
    {
        // start protections first: if WebView2 fails to load the exit code must still work
        KeyboardBlocker.ExitHotkey = OnExitHotkey;
        KeyboardBlocker.ReloadHotkey = OnReloadHotkey;
        KeyboardBlocker.BackHotkey = OnBackHotkey;
        // hookTimer reinstalls the blocker every minute while the kiosk is locked.
        KeyboardBlocker.Install();
        hookTimer.Start();
        // Sets the Task Manager policy before the browser exists; Guard also kills any Taskmgr
        // process that appears.
        SetTaskManager(false);
        // The returned object is kept so its Restore can run on free mode and on close.
        sticky = StickyKeys.DisableHotkeys();
        // Both static SystemEvents handlers are removed in OnFormClosing.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        BuildCovers();
        guardTimer.Start();
        // The name panel and name button only make sense when a class code exists.
        namePanel.Visible = nameHolder.Visible = classCode != "";
        // With a class code the lock shows until the first state arrives; without one the browser
        // is shown.
        if (classCode != "") SetLocked(true, "טוען…");

        CoreWebView2Environment env = null;
        // Up to three attempts 3 s apart; after the third failure the form stays locked with
        // webFailed set, the name panel hidden and no navigation or class control started, while
        // the exit button and hotkey still work.
        for (int attempt = 1; ; attempt++)
        {
            string error = null;
            try
            {
                // A "data" folder under Program.AppDir holds the browser profile; the same
                // environment is reused for the lesson view.
                string profile = Path.Combine(Program.AppDir, "data");
                env = await CoreWebView2Environment.CreateAsync(null, profile);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex) { error = ex.Message; }
            // A null error means both creation steps succeeded.
            if (error == null) break;

            Program.Log("WebView2 init " + attempt + ": " + error);
            if (attempt >= 3)
            {
                webFailed = true;
                namePanel.Visible = false;
                SetLocked(true, "רכיב הדפדפן של Windows (WebView2) לא נטען.\nפנו למורה.");
                return;
            }
            await System.Threading.Tasks.Task.Delay(3000);
        }

        CoreWebView2 core = web.CoreWebView2;
        CoreWebView2Settings s = core.Settings;
        // Dev tools, context menus, browser shortcut keys, status bar and autofill are all turned
        // off for the main browser.
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        try
        {
            // Hides saving and printing in the PDF viewer; any failure setting it is ignored.
            s.HiddenPdfToolbarItems =
                CoreWebView2PdfToolbarItems.Save | CoreWebView2PdfToolbarItems.Print |
                CoreWebView2PdfToolbarItems.SaveAs | CoreWebView2PdfToolbarItems.MoreSettings;
        }
        catch { }

        // Registered before the first Navigate so HomeUrl already runs the guard script; a failure
        // is only logged.
        try { await core.AddScriptToExecuteOnDocumentCreatedAsync(GuardScript); }
        catch (Exception guardError) { Program.Log("guard script: " + guardError.Message); }

        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        core.NavigationCompleted += OnNavigationCompleted;
        core.DownloadStarting += OnDownloadStarting;
        // A failure to subscribe is ignored and external schemes are then left to the browser's
        // defaults.
        try { core.LaunchingExternalUriScheme += OnLaunching; } catch { }
        core.ProcessFailed += OnProcessFailed;

        // The lesson view is created with the same environment before the main browser navigates.
        await CreateLessonWeb(env);

        core.Navigate(HomeUrl);
        // Passing true resets all last-command timestamps for a fresh run.
        StartClassControl(true);
        stateTimer.Start();
        // A valid cached free window lets free mode start before any state arrives; save false
        // keeps the cache from being extended, and the state timer locks once it expires
        // unconfirmed.
        if (classCode != "" && !stateLoaded && LoadFree() > 0)
            SetFreeMode(true, false);
        // Reached only after WebView2 initialised, since the failure path returns earlier.
        Updater.MarkStartedOk();
        updateTimer.Start();
    }

    /// <summary>
    /// Adds a hidden second browser behind the others; if anything fails lessonWeb stays null and
    /// UpdateView never shows slides.
    /// </summary>
    async System.Threading.Tasks.Task CreateLessonWeb(CoreWebView2Environment env)
    {
        try
        {
            // second WebView2 for the lesson slides; it may only show pages of the slides site
            WebView2 w = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            Controls.Add(w);
            w.SendToBack();

            await w.EnsureCoreWebView2Async(env);
            var slideS = w.CoreWebView2.Settings;
            slideS.AreDevToolsEnabled = false;
            slideS.AreDefaultContextMenusEnabled = false;
            slideS.AreBrowserAcceleratorKeysEnabled = false;
            slideS.IsStatusBarEnabled = false;
            slideS.IsZoomControlEnabled = false;
            w.CoreWebView2.NavigationStarting += (s, a) =>
                { if (a.Uri != "about:blank" && !a.Uri.StartsWith(SlidesBase)) a.Cancel = true; };
            w.CoreWebView2.NewWindowRequested += (s, a) => a.Handled = true;
            w.CoreWebView2.DownloadStarting += (s, a) => a.Cancel = true;
            // After each load the page's show() is called with the current deck, slide and total,
            // so a reload or first navigation ends on the slide the teacher chose; the deck is
            // serialised as a quoted JS string.
            w.CoreWebView2.NavigationCompleted += (s, a) =>
            {
                if (lessonMode == "slides" && lessonDeck != "")
                    w.CoreWebView2.ExecuteScriptAsync(
                        "show(" + new JavaScriptSerializer().Serialize(lessonDeck) + "," + lessonSlide + "," + lessonTotal + ")");
            };
            lessonWeb = w;
        }
        catch (Exception ex) { Program.Log("lesson view: " + ex.Message); }
    }

    // ------------------------------------------------------------------ reading state.json

    static string ReadClassCode()
    {
        // HKCU is read before HKLM and the first value found wins; non-digits are stripped, e.g. "
        // 12-34 " becomes "1234". A hive that cannot be read is skipped, and "" means no class.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(RegKey))
                {
                    object o = key?.GetValue("ClassCode");
                    if (o != null) return Regex.Replace(Convert.ToString(o), @"\D", "");
                }
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// Written to HKCU only, so it takes precedence over any HKLM value on the next read.
    /// </summary>
    static void WriteClassCode(string code)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
            key.SetValue("ClassCode", code);
    }

    /// <summary>Stable per-PC id: a hash of the Windows MachineGuid, the computer name and the user name.</summary>
    static string MachineId()
    {
        // Stays empty when the MachineGuid cannot be read, so the id then depends only on the
        // computer and user names.
        string guid = "";
        try
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
            // MachineGuid.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key != null) guid = Convert.ToString(key.GetValue("MachineGuid", ""));
            }
        }
        catch { }
        // The first 16 hex characters of the SHA-256 of "guid|machine|user".
        return Hash(guid + "|" + Environment.MachineName + "|" + Environment.UserName).Substring(0, 16);
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, the same unit as the database timestamps.
    /// </summary>
    static long EpochNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
    /// <summary>
    /// Local epoch time shifted by serverOffset; 0 offset until the first server time arrives.
    /// </summary>
    long ServerNow() { return EpochNow() + serverOffset; }

    /// <summary>
    /// Drops everything tied to the previous class before connecting; codeChanged false keeps the
    /// last-command timestamps so commands already handled are not repeated after reconnecting to
    /// the same class.
    /// </summary>
    void StartClassControl(bool codeChanged)
    {
        if (stream != null) { stream.Stop(); stream = null; }
        presenceTimer.Stop();
        classState = null; stateLoaded = everConnected = false;
        classExitHash = "";
        extraHosts = new List<string>();
        if (codeChanged)
        {
            lastGoTs = lastQuitTs = lastUpdTs = -1;
            lessonKey = "";
        }
        lessonMode = pinUrl = shownSlide = "";
        msgBar.Visible = false;
        timeLabel.Text = "";
        namePanel.Visible = nameHolder.Visible = classCode != "";

        // With no class code there is no stream or presence and the browser is shown unlocked.
        if (classCode == "") { SetLocked(false, ""); return; }

        SetLocked(true, "מתחבר לכיתה…");
        FirebaseStream s = null;
        // s is declared before the constructor call so both callbacks can compare it with the
        // current stream once it is assigned; callbacks are marshalled to the UI thread through
        // UI.
        s = new FirebaseStream(DbUrl + "/classes/" + classCode + "/state.json",
            json => UI(() => { if (stream == s) OnStateJson(json); }),
            status => UI(() => { if (stream == s) OnStreamStatus(status); }));
        stream = s;
        s.Start();
        // The first push also obtains a server time for serverOffset.
        PushPresence();
        presenceTimer.Start();
    }

    /// <summary>
    /// Posts to the UI thread only while the form has a live handle; exceptions from a form being
    /// torn down are swallowed.
    /// </summary>
    void UI(Action a) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { } }

    /// <summary>
    /// A "date:&lt;ms&gt;" status carries server time and sets the offset the first time, then
    /// re-runs ApplyState; any other status is logged and locks with the no-connection message only
    /// before any data has arrived.
    /// </summary>
    void OnStreamStatus(string status)
    {
        long serverMs;
        if (status.StartsWith("date:") && long.TryParse(status.Substring(5), out serverMs))
        {
            if (!offsetKnown)
            {
                serverOffset = serverMs - EpochNow();
                offsetKnown = true;
                ApplyState();
            }
            return;
        }
        Program.Log("class stream: " + status);
        if (!everConnected) SetLocked(true, "אין חיבור לשרת הכיתה.\nמנסה שוב…");
    }

    /// <summary>
    /// Ignored after unlock; a literal "null" means the class does not exist, which ApplyState
    /// shows as class not found.
    /// </summary>
    void OnStateJson(string json)
    {
        if (unlocked) return;
        // Mono's serializer refuses a bare "null" (no class), which .NET reads as null
        classState = json == "null" ? null : new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        stateLoaded = everConnected = true;
        ApplyState();
    }

    /// <summary>
    /// Null when the dictionary is null, the key is missing or the value is not an object, so calls
    /// can be chained safely.
    /// </summary>
    static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
    {
        object o; return d != null && d.TryGetValue(key, out o) ? o as Dictionary<string, object> : null;
    }
    /// <summary>
    /// Empty string for a null dictionary, a missing key or a null value.
    /// </summary>
    static string Str(Dictionary<string, object> d, string key)
    {
        object o; return d != null && d.TryGetValue(key, out o) && o != null ? Convert.ToString(o) : "";
    }
    /// <summary>
    /// Returns def on a missing or null value and when the value cannot be converted to a long.
    /// </summary>
    static long GetLong(Dictionary<string, object> r, string key, long def)
    {
        object o;
        if (r == null || !r.TryGetValue(key, out o) || o == null) return def;
        try { return Convert.ToInt64(o); } catch { return def; }
    }

    /// <summary>
    /// A per-PC boolean in "ov" decides alone and ignores "until"; otherwise "open" must be true
    /// and "until" either unset (&lt;=0) or still in the future in server time, e.g. open with
    /// until 5 minutes ahead stays open for those 5 minutes.
    /// </summary>
    bool IsOpenNow()
    {
        Dictionary<string, object> ov = Dict(classState, "ov");
        object o;
        if (ov != null && ov.TryGetValue(machineId, out o) && o is bool) return (bool)o;
        bool open = classState != null && classState.TryGetValue("open", out o) && o is bool && (bool)o;
        long until = GetLong(classState, "until", 0);
        return open && (until <= 0 || ServerNow() < until);
    }

    /// <summary>Signature of the cached free-mode expiry, keyed to this machine and class code,
    /// so a value copied from another PC or written by hand is rejected.</summary>
    string FreeSig(long until)
    {
        // HMAC-SHA256 keyed with a constant plus the machine id over "classCode|until", as
        // uppercase hex without dashes.
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes("FREE_CACHE_KEY_PLACEHOLDER|" + machineId)))
            return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(classCode + "|" + until))).Replace("-", "");
    }

    /// <summary>
    /// On writes "until|signature" with until 24 hours ahead and caches it; off deletes the value
    /// and zeroes the cache; registry errors are only logged.
    /// </summary>
    void SaveFree(bool on)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                if (!on)
                {
                    freeCacheUntil = 0;
                    key.DeleteValue("FreeUntil", false);
                    return;
                }
                long until = EpochNow() + FreeOfflineMs;
                key.SetValue("FreeUntil", until + "|" + FreeSig(until));
                freeCacheUntil = until;
            }
        }
        catch (Exception ex) { Program.Log("free cache: " + ex.Message); }
    }

    /// <summary>The free-mode expiry last written on this PC, or 0 when missing, expired or invalid.</summary>
    long LoadFree()
    {
        // Accepts only "until|sig" whose until is in the future, at most 24 hours plus one minute
        // ahead, and whose signature matches this machine and the current class code; anything
        // else returns 0 and leaves freeCacheUntil as it was.
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey))
            {
                string v = key == null ? null : key.GetValue("FreeUntil") as string;
                if (string.IsNullOrEmpty(v)) return 0;
                string[] parts = v.Split('|');
                long until;
                if (parts.Length != 2 || !long.TryParse(parts[0], out until)) return 0;
                long now = EpochNow();
                if (until <= now || until > now + FreeOfflineMs + 60000 || parts[1] != FreeSig(until)) return 0;
                freeCacheUntil = until;
                return until;
            }
        }
        catch { return 0; }
    }

    /// <summary>Free mode (browser unrestricted, kiosk controls off). Only the teacher releases it.</summary>
    bool IsFreeNow()
    {
        // A per-PC boolean in "free" wins over "freeAll", e.g. free[id]=false with freeAll=true
        // keeps this PC in normal mode.
        object o;
        Dictionary<string, object> f = Dict(classState, "free");
        if (f != null && f.TryGetValue(machineId, out o) && o is bool) return (bool)o;   // per-PC free wins
        return classState != null && classState.TryGetValue("freeAll", out o) && o is bool && (bool)o;
    }

    void SetFreeMode(bool on) { SetFreeMode(on, true); }

    /// <summary>
    /// On stops the guard and hook, enables Task Manager, restores sticky keys, hides the form and
    /// covers and mutes the browser; off reinstates all of them and restores the full-screen
    /// top-most window. save=false is used when free mode comes from the cache at start.
    /// </summary>
    void SetFreeMode(bool on, bool save)
    {
        freeMode = on;
        if (save) SaveFree(on);
        CoreWebView2 core = web.CoreWebView2;
        if (on)
        {
            guardTimer.Stop();
            hookTimer.Stop();
            KeyboardBlocker.Uninstall();
            SetTaskManager(true);
            if (sticky != null) sticky.Restore();
            TopMost = false;
            foreach (Form f in covers) if (!f.IsDisposed) f.Hide();
            Hide();
            if (core != null) core.IsMuted = true;
        }
        else
        {
            KeyboardBlocker.Install();
            hookTimer.Start();
            SetTaskManager(false);
            sticky = StickyKeys.DisableHotkeys();
            Bounds = Screen.PrimaryScreen.Bounds;
            TopMost = true;
            Show();
            foreach (Form f in covers) if (!f.IsDisposed) f.Show();
            guardTimer.Start();
            // The mute follows whether the main browser is the visible layer.
            mutedWeb = !web.Visible;
            if (core != null) core.IsMuted = mutedWeb;
        }
        PushPresence();   // report the new mode right away
    }

    /// <summary>
    /// Order matters: quit first, then update, then free mode, which returns early and skips the
    /// lock; after that open, go, message, timer and lesson are handled, and the lock is set last.
    /// </summary>
    void ApplyState()
    {
        if (unlocked || classCode == "" || !stateLoaded) return;

        if (classState == null)
        {
            lessonMode = pinUrl = "";
            SetLocked(true, "קוד הכיתה " + classCode + " לא נמצא.\nפנו למורה.");
            return;
        }

        classExitHash = Str(classState, "xh");
        List<string> sites = new List<string>();
        object o;
        if (classState.TryGetValue("sites", out o) && o is System.Collections.IEnumerable e && !(o is string))
            foreach (object x in e)
            {
                string h = Convert.ToString(x).Trim().ToLowerInvariant();
                if (Regex.IsMatch(h, @"^[a-z0-9-]+(\.[a-z0-9-]+)+$")) sites.Add(h);
            }
        extraHosts = sites;

        long now = ServerNow();

        if (HandleQuit(now)) return;
        // Any teacher-issued update timestamp not seen before forces an update check and a restart
        // once a build is staged.
        if (IsNewCommand(ref lastUpdTs, GetLong(classState, "upd", 0), now))
        {
            updateForced = true;
            CheckUpdate();
        }

        bool free = IsFreeNow();
        if (free != freeMode) SetFreeMode(free);
        if (freeMode)
        {
            // refresh the offline window while we keep seeing the teacher's free flag
            if (freeCacheUntil - EpochNow() < FreeOfflineMs - 600000L) SaveFree(true);
            return;
        }

        bool open = IsOpenNow();
        // Presence is pushed right away when the open state changes, not only on the 20 s timer.
        if (open != lastOpen)
        {
            lastOpen = open;
            PushPresence();
        }

        HandleGo(now);
        HandleMsg(now);

        long until = GetLong(classState, "until", 0);
        Dictionary<string, object> ov = Dict(classState, "ov");
        // A countdown shows only when open, an until is set and no per-PC override applies;
        // minutes round up, e.g. 61 s left shows 2.
        bool timed = open && until > 0 && !(ov != null && ov.ContainsKey(machineId));
        timeLabel.Text = timed ? "⏱ נשארו " + (int)Math.Ceiling((until - now) / 60000.0) + " דק'" : "";

        HandleLesson(Dict(classState, "lesson"));

        // Locks whenever the class is not open; UpdateView can still show a lesson or pinned page
        // over the lock.
        SetLocked(!open, "⏳ ממתינים לאישור המורה\n\n" + Str(classState, "name"));
    }

    /// <summary>
    /// last&lt;0 marks the first state since a reset. No command (ts&lt;=0) records 0; the same ts
    /// is skipped; a new ts is recorded and runs unless it is the first one seen and older than 2
    /// minutes, e.g. after start a 5-minute-old ts is recorded but not run, while the next change
    /// runs at any age.
    /// </summary>
    static bool IsNewCommand(ref long last, long ts, long now)
    {
        bool first = last < 0;
        if (ts <= 0) { if (first) last = 0; return false; }
        if (ts == last) return false;
        last = ts;
        return !first || now - ts <= 120000;   // never replay a command we missed while off
    }

    /// <summary>
    /// The URL must pass the whitelist; a pinned page still cancels it in OnNavigationStarting.
    /// </summary>
    void HandleGo(long now)
    {
        Dictionary<string, object> go = Dict(classState, "go");
        if (!IsNewCommand(ref lastGoTs, GetLong(go, "ts", 0), now)) return;
        string url = Str(go, "url");
        if (IsAllowed(url)) Go(url);
    }

    /// <summary>Quit when the teacher issued a quit for this PC or the whole class;
    /// quits issued before this run started are ignored.</summary>
    bool HandleQuit(long now)
    {
        // Needs server time; takes the later of the per-PC and class-wide quit, records it, and
        // ignores it when older than the estimated server time at process start, e.g. with 10
        // minutes of uptime a quit from 15 minutes ago is ignored.
        if (!offsetKnown) return false;
        long ts = Math.Max(GetLong(Dict(classState, "quit"), machineId, 0), GetLong(classState, "quitAll", 0));
        if (ts <= 0 || ts == lastQuitTs) return false;
        lastQuitTs = ts;
        if (ts < now - uptime.ElapsedMilliseconds) return false;
        Unlock();
        return true;
    }

    /// <summary>
    /// Shown only while text is set and until is in the future; msgUntil converts the remaining
    /// server time to the local clock so Guard can hide the bar between ticks.
    /// </summary>
    void HandleMsg(long now)
    {
        Dictionary<string, object> msg = Dict(classState, "msg");
        string text = Str(msg, "text");
        long until = GetLong(msg, "until", 0);
        if (text != "" && until > now)
        {
            msgBar.Text = "📢 " + text;
            msgBar.Visible = true;
            msgUntil = DateTime.Now.AddMilliseconds(until - now);
        }
        else msgBar.Visible = false;
    }

    /// <summary>
    /// Slides need a deck of word characters or hyphens; a page pin needs a whitelisted URL; any
    /// other mode clears all lesson state and undoes the previous mode.
    /// </summary>
    void HandleLesson(Dictionary<string, object> lesson)
    {
        string mode = Str(lesson, "mode");
        if (mode == "slides")
        {
            string deck = Str(lesson, "deck");
            // Slide and total default to 1 when missing.
            int sl = (int)GetLong(lesson, "slide", 1);
            int n = (int)GetLong(lesson, "n", 1);
            lessonMode = Regex.IsMatch(deck, @"^[\w-]+$") ? "slides" : "";
            pinUrl = "";

            lessonTitle = Str(lesson, "title"); lessonSlide = sl; lessonTotal = n; lessonDeck = deck;
            if (lessonMode == "slides")
            {
                ShowSlide(deck, sl, n);
                return;
            }
        }
        else if (mode == "page" && IsAllowed(Str(lesson, "url")))
        {
            // The ts is part of the key, so re-pinning the same URL with a new timestamp navigates
            // again.
            string key = "page|" + Str(lesson, "url") + "|" + GetLong(lesson, "ts", 0);
            lessonMode = "page";
            pinUrl = Str(lesson, "url");
            pinPage = (int)GetLong(lesson, "pg", -1);
            { object f; pinFree = lesson.TryGetValue("free", out f) && f is bool && (bool)f; }
            if (key != lessonKey)
            {
                // newly pinned page: navigate, the book is driven once it has loaded
                lessonKey = key;
                appliedPage = -1;
                Go(pinUrl);
            }
            else if (pinPage >= 0 && (pinPage != appliedPage || !pinFree || !appliedFree))
            {
                // the teacher turned or freed the page, or it stays locked: drive the already-loaded book.
                ApplyPinPage();
            }
            return;
        }
        else
        {
            // Leaving slides blanks the lesson view; leaving a page pin unlocks the book through
            // its page API when present.
            if (lessonMode == "slides" && lessonWeb != null && lessonWeb.CoreWebView2 != null)
                lessonWeb.CoreWebView2.Navigate("about:blank");
            if (lessonMode == "page" && web.CoreWebView2 != null)
                web.CoreWebView2.ExecuteScriptAsync("window.BrabedexBook&&BrabedexBook.lock(false)");
            lessonMode = pinUrl = shownSlide = "";
            pinPage = appliedPage = -1;
            pinFree = false;
        }
    }

    /// <summary>Drive the pinned book viewer to the teacher's page and lock or free it.</summary>
    async void ApplyPinPage()
    {
        // Skips before init, without a page or while a previous script is running; page, free flag
        // and pageChanged are captured before the await so changes during it are picked up on a
        // later tick.
        CoreWebView2 core = web.CoreWebView2;
        if (core == null || pinPage < 0 || pinApplying) return;
        pinApplying = true;
        int pg = pinPage; bool f = pinFree; bool pageChanged = pinPage != appliedPage;
        try
        {
            // use the book API when the page has one, otherwise click the page buttons
            string status = await core.ExecuteScriptAsync(
                "(function(t,f,j){var K=window.BrabedexBook;if(K&&K.go&&K.lock){K.lock(!f);if(j||(!f&&K.cur()!==t))K.go(t);return 1}"
                + "if(f&&!j)return 1;"
                + "var P=document.querySelectorAll('.pg'),nx=document.getElementById('nxt'),pv=document.getElementById('prv');"
                + "if(!P.length||!nx||!pv)return 0;"
                + "function c(){for(var i=0;i<P.length;i++)if(P[i].classList.contains('on'))return i;return 0}"
                + "t=Math.min(t,P.length-1);for(var g=0;g<400&&c()!==t;g++)(c()<t?nx:pv).click();return 1;})("
                + pg + "," + (f ? "true" : "false") + "," + (pageChanged ? "true" : "false") + ")");
            // appliedPage and appliedFree are set only when the book API or page buttons were found,
            // so an unloaded page is retried on the next state tick.
            if (status == "1") { appliedPage = pg; appliedFree = f; }
        }
        catch { }
        finally { pinApplying = false; }
    }

    /// <summary>
    /// A repeat of the shown slide does nothing; a new deck navigates to view.html with deck, slide
    /// and total in the fragment, while another slide of the same deck calls show() in the loaded
    /// page.
    /// </summary>
    void ShowSlide(string deck, int slide, int total)
    {
        if (lessonWeb == null || lessonWeb.CoreWebView2 == null) return;
        string key = deck + "/" + slide;
        if (key == shownSlide) return;
        if (!shownSlide.StartsWith(deck + "/"))
            lessonWeb.CoreWebView2.Navigate(SlidesBase + "view.html#" + Uri.EscapeDataString(deck) + "/" + slide + "/" + total);
        else
            lessonWeb.CoreWebView2.ExecuteScriptAsync(
                "show(" + new JavaScriptSerializer().Serialize(deck) + "," + slide + "," + total + ")");
        shownSlide = key;
    }

    // ------------------------------------------------------------------ browser guard

    static bool SamePage(string a, string b) { return PageKey(a) == PageKey(b); }
    static string PageKey(string url)
    {
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return url;
        string h = u.Host.ToLowerInvariant(); if (h.StartsWith("www.")) h = h.Substring(4);
        string p = Uri.UnescapeDataString(u.AbsolutePath);
        if (p.EndsWith("/index.html")) p = p.Substring(0, p.Length - 10);
        return h + (p.TrimEnd('/')).ToLowerInvariant();
    }

    /// <summary>
    /// The whitelist is checked first, then the pin; redirects are exempt so a pinned URL that
    /// redirects still loads.
    /// </summary>
    void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs a)
    {
        if (!IsAllowed(a.Uri))
        {
            a.Cancel = true;
            Notify("האתר הזה לא פתוח בתוכנה");
            return;
        }
        if (pinUrl != "" && !a.IsRedirected && !SamePage(a.Uri, pinUrl))
        {
            a.Cancel = true;
            Notify("המורה הצמיד את הדף הזה");
        }
    }

    /// <summary>
    /// A new document loses the book's page, so appliedPage is reset and the pin is applied again
    /// as a page change.
    /// </summary>
    void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs a)
    {
        PushPresence();
        if (pinUrl != "" && pinPage >= 0)
        {
            appliedPage = -1;
            ApplyPinPage();
        }
    }

    /// <summary>
    /// Every download is cancelled.
    /// </summary>
    void OnDownloadStarting(object s, CoreWebView2DownloadStartingEventArgs a)
    {
        a.Cancel = true;
        Notify("אי אפשר להוריד קבצים בתוכנה");
    }

    /// <summary>
    /// Every external scheme launch is cancelled.
    /// </summary>
    static void OnLaunching(object s, CoreWebView2LaunchingExternalUriSchemeEventArgs a)
    {
        a.Cancel = true;
    }

    /// <summary>
    /// A lost browser process restarts the whole application; a renderer crash or hang reloads the
    /// page; other kinds are only logged.
    /// </summary>
    void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs a)
    {
        Program.Log("WebView2 process failed: " + a.ProcessFailedKind);
        if (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            BeginInvoke((Action)Restart);
            return;
        }
        if (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
            || a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            BeginInvoke((Action)Reload);
    }

    /// <summary>Popups are never opened: an allowed URL is loaded into this window instead.</summary>
    void OnNewWindowRequested(object s, CoreWebView2NewWindowRequestedEventArgs a)
    {
        // Handled set to true means no new window is created; a pinned page refuses the popup,
        // otherwise an allowed URL opens in this browser.
        a.Handled = true;
        if (pinUrl != "") { Notify("המורה הצמיד את הדף הזה"); return; }
        if (IsAllowed(a.Uri)) web.CoreWebView2.Navigate(a.Uri);
        else Notify("האתר הזה לא פתוח בתוכנה");
    }

    /// <summary>
    /// Skipped while a push is running, without a class, after unlock or when WebView2 failed. URL
    /// and title are blanked in standby or free mode; "ts" is a Firebase server-value placeholder
    /// that the database fills with server time and returns in the response.
    /// </summary>
    async void PushPresence()
    {
        if (pushing || classCode == "" || unlocked || webFailed) return;
        pushing = true;
        try
        {
            CoreWebView2 core = web.CoreWebView2;
            bool standby = core == null || !web.Visible || freeMode;
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "n", Trim(Environment.MachineName, 40) }, { "s", studentName },
                { "u", standby ? "" : Trim(core.Source, 300) },
                { "t", standby ? "" : Trim(core.DocumentTitle, 120) },
                { "v", Program.Version }, { "o", lastOpen }, { "f", freeMode },
                { "ts", new Dictionary<string, object> { { ".sv", "timestamp" } } }
            };
            string json = new JavaScriptSerializer().Serialize(body);
            string url = DbUrl + "/classes/" + classCode + "/presence/" + machineId + ".json";
            long startedAt = EpochNow();
            // The blocking request runs on the thread pool so the UI thread keeps running.
            string raw = await System.Threading.Tasks.Task.Run(() => Send("PUT", url, json));
            long finishedAt = EpochNow();
            long roundTrip = finishedAt - startedAt;
            var response = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
            long serverMs = GetLong(response, "ts", 0);
            // Without a server timestamp the offset is left unchanged.
            if (serverMs <= 0) return;

            // Assumes the server stamped at the midpoint of the round trip, e.g. start 1000,
            // finish 1400 and server 5200 give an offset of 4000.
            serverOffset = serverMs - (startedAt + roundTrip / 2);
            if (!offsetKnown)
            {
                offsetKnown = true;
                ApplyState();
            }
        }
        catch (Exception ex) { Program.Log("presence: " + ex.Message); }
        finally { pushing = false; }
    }

    /// <summary>
    /// Synchronous request with 15 s connect and read timeouts; an HTTP error status makes
    /// GetResponse throw, which the caller logs.
    /// </summary>
    static string Send(string method, string url, string json)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = method;
        req.ContentType = "application/json";
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.UserAgent = "BrileTra/" + Program.Version;
        byte[] body = Encoding.UTF8.GetBytes(json);
        using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
        using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            return r.ReadToEnd();
    }

    /// <summary>Check for a newer build and stage it.</summary>
    async void CheckUpdate()
    {
        // One check at a time and none after unlock; CheckAndStage runs on the thread pool.
        if (updating || unlocked) return;
        updating = true;
        bool got = false;
        try
        {
            got = await System.Threading.Tasks.Task.Run(() => Updater.CheckAndStage(Program.Version));
        }
        catch (Exception ex) { Program.Log("update: " + ex.Message); }
        finally { updating = false; }
        // A staged build is applied now if the moment allows, otherwise on a later standby.
        if (got && !unlocked) { updatePending = true; ApplyUpdateIfQuiet(); }
    }

    /// <summary>Restart into the new build when forced, in free mode, right after start or while
    /// the lock screen shows; otherwise a later UpdateView retries.</summary>
    void ApplyUpdateIfQuiet()
    {
        // Restarts when forced, in free mode, during the first 3 minutes or while the class lock
        // is showing; in all other cases it waits.
        if (!updatePending || unlocked || restarting) return;
        if (updateForced || freeMode || uptime.Elapsed.TotalMinutes < 3 || (lockPanel.Visible && classCode != ""))
        {
            Program.Log("update: restarting into a new version");
            Restart();
        }
    }

    // ------------------------------------------------------------------ view

    void SetLocked(bool locked, string text)
    {
        // A failed WebView2 keeps the lock regardless of what the caller asks.
        lockWanted = locked || webFailed;
        lockText.Text = text;
        UpdateView();
    }

    void UpdateView()
    {
        // Precedence is slides lesson, then pinned page, then lock, then plain browser, e.g. a
        // closed class with a pinned page still shows the browser with the pin.
        bool showLesson = lessonMode == "slides" && !webFailed && lessonWeb != null;
        bool pinning = lessonMode == "page" && !webFailed;
        bool standby = !showLesson && !pinning && lockWanted;
        bool browser = !showLesson && !standby;

        // Remembered so the name box gets focus only when the lock newly appears.
        bool standbyWasOn = lockPanel.Visible;
        if (lessonWeb != null) lessonWeb.Visible = showLesson;
        lockPanel.Visible = standby;
        web.Visible = browser;

        // nested task pages would let pupils navigate away from the pinned book
        foreach (Button b in navButtons) b.Enabled = browser && !pinning;

        // visible layer below the top bar, above the invisible one
        if (showLesson) lessonWeb.BringToFront();
        else if (standby) lockPanel.BringToFront();

        lessonLabel.Text = showLesson
            ? "📽 " + Trim(lessonTitle, 40) + " · " + lessonSlide + "/" + lessonTotal
            : pinning ? "📌 המורה הצמיד את הדף" : "";

        // The browser is muted and its media paused whenever it is not the visible layer; the mute
        // is only changed when it differs.
        CoreWebView2 core = web.CoreWebView2;
        if (core != null && mutedWeb != !browser)
        {
            mutedWeb = !browser;
            try { core.IsMuted = mutedWeb; } catch { }
            if (mutedWeb) core.ExecuteScriptAsync("document.querySelectorAll('video,audio').forEach(function(m){m.pause()})");
        }

        if (standby && !standbyWasOn && namePanel.Visible && studentName == "") nameBox.Focus();
        // Posted rather than called so a restart does not run inside the current call chain.
        if (standby && updatePending) UI(ApplyUpdateIfQuiet);   // retry once standby shows
    }

    // ------------------------------------------------------------------ student name

    void SetName(string name)
    {
        // Trims, caps at 30 characters and updates the status text, the button caption and
        // presence.
        name = (name ?? "").Trim();
        if (name.Length > 30) name = name.Substring(0, 30);
        studentName = name;
        nameBox.Text = name;
        nameStatus.Text = name == "" ? "" : "✓ המורה רואה את השם שלך: " + name;
        nameBtn.Text = "👤 " + (name == "" ? "השם שלי" : name);
        PushPresence();
    }

    void AskName()
    {
        // dialogOpen is shared with AskExitCode so only one modal dialog opens at a time; a null
        // result means cancelled.
        if (dialogOpen) return;
        dialogOpen = true;
        string v;
        try { v = InputDialog.Ask(this, "השם שלי", "מה השם שלך?", studentName, false, "שמירה"); }
        finally { dialogOpen = false; }
        if (v != null) SetName(v);
    }

    static string Trim(string s, int max)
    {
        // Null becomes "" and longer strings are cut to max characters.
        s = s ?? "";
        return s.Length <= max ? s : s.Substring(0, max);
    }

    // ------------------------------------------------------------------ navigation

    bool IsAllowed(string url)
    {
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
        if (u.Scheme == "about") return u.AbsoluteUri == "about:blank";
        if (u.Scheme == "blob") return url.Length > 5 && IsAllowed(url.Substring(5));
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
        string h = u.Host.ToLowerInvariant();
        foreach (string b in BaseHosts)
            if (h == b || h.EndsWith("." + b)) return true;
        foreach (string b in extraHosts)
            if (h == b || h.EndsWith("." + b)) return true;
        return false;
    }

    void Go(string url)
    {
        // No whitelist check here; OnNavigationStarting cancels disallowed URLs, and nothing
        // happens before initialisation.
        if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(url);
    }

    void GoBack()
    {
        // Back works only while the browser is the visible layer and no page is pinned.
        if (web.Visible && pinUrl == "" && web.CoreWebView2 != null && web.CanGoBack) web.GoBack();
    }

    void Reload()
    {
        try { if (web.CoreWebView2 != null) web.Reload(); } catch { }
    }

    void Notify(string msg)
    {
        notice.Text = "⚠ " + msg;
        noticeTimer.Stop();
        noticeTimer.Start();
    }

    // ------------------------------------------------------------------ focus/hotkey guard

    void Guard()
    {
        if (unlocked) return;

        // Hides an expired message between state ticks.
        if (msgBar.Visible && DateTime.Now > msgUntil) msgBar.Visible = false;

        // close Task Manager if it appears
        foreach (Process p in Process.GetProcessesByName("Taskmgr"))
        {
            try { p.Kill(); } catch { }
            p.Dispose();
        }

        // keep our windows on top
        KeepOnTop(Handle);
        foreach (Form f in covers) if (!f.IsDisposed) KeepOnTop(f.Handle);

        // Windows of this process, windows owned by the form and the WebView2 browser process may
        // keep focus; a null foreground only resets modifiers.
        IntPtr fg = Native.GetForegroundWindow();
        if (fg == Handle) return;
        uint pid;
        uint tid = Native.GetWindowThreadProcessId(fg, out pid);
        if ((int)pid == myPid || Native.GetAncestor(fg, 3) == Handle) return;   // 3 = GA_ROOTOWNER
        if (web.CoreWebView2 != null && pid == web.CoreWebView2.BrowserProcessId) return;  // WebView2 browser process
        if (fg == IntPtr.Zero) { KeyboardBlocker.ResetModifiers(); return; }

        // Any other foreground window makes the form restore its full-screen bounds before taking
        // focus back.
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        if (Bounds != Screen.PrimaryScreen.Bounds) Bounds = Screen.PrimaryScreen.Bounds;
        // The input queues are attached so SetForegroundWindow is accepted from a background
        // thread, and detached again right after.
        uint me = Native.GetCurrentThreadId();
        Native.AttachThreadInput(me, tid, true);
        Native.SetForegroundWindow(Handle);
        Native.BringWindowToTop(Handle);
        Native.AttachThreadInput(me, tid, false);
    }

    static void KeepOnTop(IntPtr h)
    {
        // HWND_TOPMOST with NOSIZE, NOMOVE and NOACTIVATE keeps the window above others without
        // moving it or stealing activation.
        Native.SetWindowPos(h, (IntPtr)(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
    }

    // ------------------------------------------------------------------ covers (multi-monitor guard)

    void BuildCovers()
    {
        // AllowClose is raised only while the old covers close, then every non-primary screen gets
        // a new cover.
        CoverForm.AllowClose = true;
        foreach (Form f in covers) { f.Close(); f.Dispose(); }
        CoverForm.AllowClose = false;
        covers.Clear();
        foreach (Screen scr in Screen.AllScreens)
        {
            if (scr.Primary) continue;
            CoverForm c = new CoverForm(scr.Bounds);
            c.Show();
            covers.Add(c);
        }
    }

    void OnDisplayChanged(object sender, EventArgs e)
    {
        // desktop layout changed (monitor plugged/unplugged, resolution change)
        BeginInvoke((Action)(() =>
        {
            // Ignored after unlock; re-fits the form and covers to the new layout, and covers stay
            // hidden in free mode.
            if (unlocked) return;
            Bounds = Screen.PrimaryScreen.Bounds;
            BuildCovers();
            if (freeMode) foreach (Form f in covers) f.Hide();   // respect the free override
        }));
    }

    void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // modifier keys can be released during the secure desktop and be missed by the hook
        KeyboardBlocker.ResetModifiers();
    }

    // ------------------------------------------------------------------ exit

    void OnExitHotkey() { BeginInvoke((Action)AskExitCode); }
    void OnReloadHotkey() { BeginInvoke((Action)Reload); }
    void OnBackHotkey() { BeginInvoke((Action)GoBack); }

    void AskExitCode()
    {
        // During a lockout only the remaining seconds are shown; the code is accepted if it
        // matches the master hash, the HKLM local hash or this class's hash.
        if (dialogOpen) return;
        if (DateTime.Now < lockoutUntil)
        {
            Notify("נסו שוב בעוד " + (int)Math.Ceiling((lockoutUntil - DateTime.Now).TotalSeconds) + " שניות");
            return;
        }
        dialogOpen = true;
        string code;
        try { code = InputDialog.Ask(this, "קוד מורה", "הקלידו את קוד המורה:", "", true, "אישור"); }
        finally { dialogOpen = false; }
        // Re-checked after the modal returns because a quit or close may have happened meanwhile.
        if (code == null || unlocked || IsDisposed) return;        // cancelled
        code = code.Trim();
        bool ok = MasterHash(code) == ExitCodeHash || LocalExitOk(code)
               || (classExitHash != "" && ClassExitHash(code) == classExitHash);
        if (!ok)
        {
            wrongTries++;
            // After three wrong codes the counter resets and entry is blocked for 60 seconds.
            if (wrongTries >= 3) { wrongTries = 0; lockoutUntil = DateTime.Now.AddSeconds(60); Notify("קוד שגוי 3 פעמים. נעול לדקה"); }
            else Notify("קוד שגוי");
            return;
        }
        wrongTries = 0;

        string settingsCode;
        dialogOpen = true;
        AdminDialog.Choice choice;
        try { choice = AdminDialog.Ask(this, classCode, out settingsCode); }
        finally { dialogOpen = false; }
        if (unlocked || IsDisposed) return;
        // Exit unlocks and closes; SaveClass stores the code and reconnects, resetting command
        // history only when the code changed.
        if (choice == AdminDialog.Choice.Exit) { Unlock(); return; }

        if (choice == AdminDialog.Choice.SaveClass)
        {
            bool changed = settingsCode != classCode;
            classCode = settingsCode;
            try { WriteClassCode(classCode); } catch (Exception ex) { Program.Log("class code: " + ex.Message); }
            StartClassControl(changed);
            Notify(classCode == "" ? "התוכנה עובדת בלי שליטת מורה" : "מחובר לכיתה " + classCode);
        }
    }

    void Unlock()
    {
        // unlocked is set first so OnFormClosing allows the close and every handler stops acting.
        unlocked = true;
        guardTimer.Stop();
        presenceTimer.Stop();
        stateTimer.Stop();
        hookTimer.Stop();
        updateTimer.Stop();
        if (stream != null) stream.Stop();
        KeyboardBlocker.Uninstall();
        SetTaskManager(true);
        Close();
    }

    /// <summary>Relaunch from the staged build, or from this exe when none is staged.</summary>
    void Restart()
    {
        // Launches the staged build or this exe with "--restart"; a launch failure clears
        // restarting so a later attempt can retry, otherwise the form closes.
        if (unlocked || restarting) return;
        restarting = true;
        try
        {
            string exe = Updater.FindStaged(Program.Version) ?? Application.ExecutablePath;
            Process.Start(exe, "--restart");
        }
        catch (Exception ex) { Program.Log("restart: " + ex.Message); restarting = false; return; }
        Close();
    }

    /// <summary>Installer-time exit code, PBKDF2 in HKLM; fires even when Firebase is unreachable.</summary>
    static bool LocalExitOk(string code)
    {
        // PBKDF2 with salt "briletra-local|", 100000 iterations and 32 bytes as lowercase hex,
        // compared with ExitHash in HKLM; a missing value or any error gives false.
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegKey))
            {
                string h = k == null ? null : k.GetValue("ExitHash") as string;
                if (string.IsNullOrEmpty(h)) return false;
                using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes("briletra-local|"), 100000))
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (byte x in pbkdf.GetBytes(32)) sb.Append(x.ToString("x2"));
                    return sb.ToString() == h;
                }
            }
        }
        catch { return false; }
    }

    /// <summary>Per-class exit code hash, salted with the class code.</summary>
    string ClassExitHash(string code)
    {
        // The class code is part of the salt, so a hash valid for one class does not match
        // another.
        using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes("briletra-exit|" + classCode), 100000))
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte x in pbkdf.GetBytes(32)) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    static string MasterHash(string code)
    {
        // Same derivation as the local code but with its own salt and 200000 iterations, compared
        // with ExitCodeHash.
        using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes("briletra-master-v2"), 200000))
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte x in pbkdf.GetBytes(32)) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text as lowercase hex.
    /// </summary>
    static string Hash(string s)
    {
        using (SHA256 sha = SHA256.Create())
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(s))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    static void SetTaskManager(bool enabled)
    {
        // Write with the qualified right only; default subkey rights lack SetValue permission
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(PolicyKey,
                  RegistryKeyPermissionCheck.ReadWriteSubTree,
                  System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue))
            {
                // Without the policy key nothing is written and the state is only logged.
                if (k == null) { Program.Log("taskmgr policy: key missing (run install.cmd)"); return; }
                if (enabled) k.DeleteValue("DisableTaskMgr", false);
                else k.SetValue("DisableTaskMgr", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex) { Program.Log("taskmgr policy: " + ex.Message); }
    }

    /// <summary>True when a Run entry starts the kiosk at logon (HKCU or HKLM),
    /// so Task Manager can stay disabled across a power-off between lessons.</summary>
    static bool AutoStartConfigured()
    {
        // An unreadable hive is skipped; true as soon as either hive has the entry.
        foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try
            {
                using (RegistryKey key = root.OpenSubKey(RunKey))
                    if (key != null && key.GetValue("BrileTra") != null) return true;
            }
            catch { }
        return false;
    }

    // ------------------------------------------------------------------ shutdown hook

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Every close is cancelled unless the kiosk was unlocked, a restart was launched or
        // Windows is shutting down.
        bool shuttingDown = e.CloseReason == CloseReason.WindowsShutDown;
        if (!unlocked && !restarting && !shuttingDown)
        {
            e.Cancel = true;
            return;
        }
        guardTimer.Stop();
        presenceTimer.Stop();
        stateTimer.Stop();
        hookTimer.Stop();
        if (stream != null) stream.Stop();
        KeyboardBlocker.Uninstall();
        if (sticky != null) sticky.Restore();
        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        CoverForm.AllowClose = true;
        foreach (Form f in covers) f.Close();
        // on shutdown, Task Manager stays disabled only when the kiosk starts again at logon
        if (unlocked || shuttingDown && !AutoStartConfigured()) SetTaskManager(true);
        base.OnFormClosing(e);
    }
}
