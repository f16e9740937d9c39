/*
 * Checks that the updater rejects update manifests whose signature is missing or forged, both when
 * it downloads a new build and when it picks among builds already staged on disk. Each test serves
 * a fake site through Kiosk and clears the app folder first. It then calls Updater and checks
 * which paths were requested and what is left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class UpdaterTests
{
    static readonly string App = Path.Combine(Program.AppDir, "app");
    /// <summary>
    /// Real bytes of the assembly that holds Updater, so manifest hashes describe a genuine file.
    /// </summary>
    static readonly byte[] Exe = File.ReadAllBytes(typeof(Updater).Assembly.Location);

    static byte[] Manifest(int version, string file, byte[] exe)
    {
        string sha;
        // Lowercase hex without dashes, e.g. "a1b2…".
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
        return Encoding.UTF8.GetBytes("{\"version\":" + version + ",\"file\":\"" + file + "\",\"sha256\":\"" + sha + "\"}");
    }

    static byte[] ForgedSig()
    {
        // Fixed seed 1 makes the forged signature identical on every run.
        var b = new byte[384]; new Random(1).NextBytes(b);
        return Encoding.ASCII.GetBytes(Convert.ToBase64String(b));
    }

    /// The site is served (and the settings written) before Updater is first used.
    static void Site(Dictionary<string, byte[]> files)
    {
        Kiosk.Site(files);
        // Removes staged builds left by an earlier test.
        if (Directory.Exists(App)) Directory.Delete(App, true);
    }

    [Fact]
    public void ManifestWithABadSignatureIsRefusedBeforeTheExeIsFetched()
    {
        Site(new Dictionary<string, byte[]> {
            { "/version.json", Manifest(12, "BrileTra12.exe", Exe) }, { "/version.sig", ForgedSig() }, { "/BrileTra12.exe", Exe } });
        Assert.False(Updater.CheckAndStage(Program.Version));
        Assert.Contains("/version.sig", Kiosk.Asked);
        // The exe must never be requested, so the signature is checked before the download.
        Assert.DoesNotContain("/BrileTra12.exe", Kiosk.Asked);
        Assert.False(Directory.Exists(Path.Combine(App, "12")));
    }

    [Fact]
    public void DownloadErrorLeavesNothingStaged()
    {
        // No signature or exe is served, so a later fetch fails.
        Site(new Dictionary<string, byte[]> { { "/version.json", Manifest(12, "BrileTra12.exe", Exe) } });
        Assert.Throws<WebException>(() => Updater.CheckAndStage(Program.Version));
        // The app folder may be missing or empty, but must hold nothing.
        Assert.False(Directory.Exists(App) && Directory.GetFileSystemEntries(App).Length > 0);
    }

    [Fact]
    public void ForgedStagedBuildsAreNeitherChosenNorStarted()
    {
        Site(new Dictionary<string, byte[]>());
        foreach (var v in new[] { 12, 13, 14 })
        {
            string d = Path.Combine(App, v.ToString());
            Directory.CreateDirectory(d);
            File.WriteAllBytes(Path.Combine(d, "BrileTra.exe"), Exe);
            // 12 unsigned, 13 with a forged signature, 14 also with a swapped exe
            File.WriteAllBytes(Path.Combine(d, "version.json"), Manifest(v, "BrileTra.exe", v == 14 ? new byte[] { 1 } : Exe));
            if (v != 12) File.WriteAllBytes(Path.Combine(d, "version.sig"), ForgedSig());
        }
        Assert.Null(Updater.FindStaged(Program.Version));
        Assert.False(Updater.LaunchNewer());
        // No launch-fails.txt may appear either.
        Assert.False(File.Exists(Path.Combine(App, "launch-fails.txt")));
    }
}
