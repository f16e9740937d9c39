using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    public const int Version = 11;

    /// Per-user data folder; a staged build in AppDir\app\<version> finds the same one.
    public static readonly string AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrileTra");

    static float dpi;

    [STAThread]
    static void Main()
    {
        // a newer verified staged build was started instead of this one
        if (Updater.LaunchNewer()) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new KioskForm());
    }

    /// Timestamped line in AppDir\log.txt; never throws.
    public static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(AppDir);
            File.AppendAllText(Path.Combine(AppDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
        }
        catch { }
    }

    /// A machine setting from HKLM\Software\BrileTra, or def when it is not set.
    public static string Setting(string name, string def)
    {
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\BrileTra"))
            {
                string v = k == null ? null : k.GetValue(name) as string;
                if (!string.IsNullOrEmpty(v)) return v;
            }
        }
        catch { }
        return def;
    }

    /// 96-DPI units to pixels at the screen's DPI.
    public static int S(int units)
    {
        if (dpi == 0)
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX; }
            catch { dpi = 96; }
        return (int)Math.Round(units * dpi / 96f);
    }
}
