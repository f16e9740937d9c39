/*
 * Finds, downloads and launches newer signed builds of the program. A version.json manifest must
 * carry a valid RSA SHA-256 signature against the embedded public key, and the executable it names
 * must match its SHA-256 hash. Both checks run when CheckAndStage downloads a build and again when
 * FindStaged picks a staged build. Builds are staged as numbered folders under the app directory.
 * LaunchNewer starts the newest staged build and counts attempts in a file that MarkStartedOk
 * deletes, refusing once three are counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Updater
{
    /// <summary>
    /// Read once when the class is first used; the setting, when present, replaces the default.
    /// </summary>
    static readonly string Base = Program.Setting("UpdateUrl", "https://updates.example/kiosk-update");
    const string PublicKey = "<RSAKeyValue><Modulus>4Mj8jLbFYToKLmNiA2VQ9/gP6Ooa3BQL366Pm9Rbhbr1wtxYmOxJQRVAPzkcRqiAvGl8W9DLfzdxKTqpMNJHSkqHJxUZ8u4YjNgd1yzzG0ZxOBubJJmObN4qaKDeWlUIEn1Z3N9l4tP2caAClPhph9GUs4HFsTTwUCoTWbAoEHYikO0u9qNmE+g2X8d61W4VdTe3lEoV5pt5kQJyq8Yf17vTzSIxmvYIXCAN412bPxTWJRxM1b8Y4EMgI3yE3iMUJcOjXSF2VB1siZKSRD/xP1JCv5X+FLlLAYIj1/IYNIQ2w/y9WI/GcBCg3vd9cHB7OJGTiEfGta9WuWYC7Jwuv18lPpxypxdioqPKlOxiL5Wi7ju36p4YRuCof7uqA2Vglwa5QB0DNtDiCq9QS3YGy9/Y67TYiRro5d7txKjWSeQqWmb7uR3Aoou+cc5iIP5WQB8tKRkkT6eUApAm8DuLygs7eX9G9m4MhVAxhJrwJdXeKMCxZhpfYdin0ZsUO5/B</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    static string Dir { get { return Path.Combine(Program.AppDir, "app"); } }
    static string FailsFile { get { return Path.Combine(Dir, "launch-fails.txt"); } }

    static bool Verify(byte[] data, byte[] sig)
    {
        // PersistKeyInCsp false keeps the imported key out of a stored key container; the
        // signature covers the manifest bytes exactly as downloaded or stored.
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(PublicKey); return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig); }
    }

    class Manifest { public int Version; public string File; public string Sha256; }

    /// <summary>
    /// Throws if any of the three keys is missing or unconvertible, which callers treat as a failed
    /// check.
    /// </summary>
    static Manifest Parse(byte[] json)
    {
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(json));
        return new Manifest { Version = Convert.ToInt32(d["version"]), File = Convert.ToString(d["file"]), Sha256 = Convert.ToString(d["sha256"]).ToLowerInvariant() };
    }

    /// <summary>
    /// Lower-case hex, the same form Parse gives the manifest hash, so the two strings compare
    /// directly.
    /// </summary>
    static string Sha256(byte[] data)
    {
        using (var h = SHA256.Create())
        {
            var sb = new StringBuilder();
            foreach (var b in h.ComputeHash(data)) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // ---- startup: newest verified staged version, then launch it instead ----
    public static string FindStaged(int newerThan)
    {
        // Starting at newerThan admits only strictly newer versions. Example: newerThan 5 with
        // valid folders for 6 and 8 returns the exe from 8; if that exe's hash mismatches, the
        // result is 6.
        string best = null; int bestV = newerThan;
        try
        {
            if (!Directory.Exists(Dir)) return null;
            foreach (var d in Directory.GetDirectories(Dir))
                try
                {
                    var json = File.ReadAllBytes(Path.Combine(d, "version.json"));
                    var sig = Convert.FromBase64String(File.ReadAllText(Path.Combine(d, "version.sig")).Trim());
                    if (!Verify(json, sig)) continue;
                    var m = Parse(json);
                    var exe = Path.Combine(d, "BrileTra.exe");
                    if (m.Version <= bestV || !File.Exists(exe)) continue;
                    if (Sha256(File.ReadAllBytes(exe)) != m.Sha256) continue;
                    best = exe; bestV = m.Version;
                }
                catch { }
        }
        catch (Exception ex) { Program.Log("update scan: " + ex.Message); }
        return best;
    }

    // returns true if a newer staged version was launched and we should exit
    public static bool LaunchNewer()
    {
        try
        {
            var exe = FindStaged(Program.Version); if (exe == null) return false;
            int fails = 0;
            // A missing or unparsable counter counts as zero.
            if (File.Exists(FailsFile)) int.TryParse(File.ReadAllText(FailsFile).Trim(), out fails);
            if (fails >= 3) { Program.Log("update: new version failed to start 3 times, using " + Program.Version); return false; }
            // The counter is raised before the new process starts, so the attempt counts even if
            // the file is never cleared. Example: "2" is rewritten as 3 and the build launched;
            // the next start reads 3 and stays on the running version.
            File.WriteAllText(FailsFile, (fails + 1).ToString());
            Process.Start(exe, "--restart");
            return true;
        }
        catch (Exception ex) { Program.Log("update launch: " + ex.Message); return false; }
    }

    public static void MarkStartedOk()
    {
        try { if (File.Exists(FailsFile)) File.Delete(FailsFile); } catch { }
    }

    // ---- background check + download + stage ----
    static byte[] Download(string url)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 60000; req.ReadWriteTimeout = 60000; req.UserAgent = "BrileTra/" + Program.Version;
        using (var resp = req.GetResponse())
        using (var s = resp.GetResponseStream())
        using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
    }

    /// <summary>
    /// Network and file errors propagate to the caller; returns true only when a new build was
    /// staged.
    /// </summary>
    public static bool CheckAndStage(int current)
    {
        // cache-bust
        var q = "?t=" + DateTime.UtcNow.Ticks;
        var json = Download(Base + "/version.json" + q);
        var sig = Encoding.ASCII.GetString(Download(Base + "/version.sig" + q)).Trim();
        if (!Verify(json, Convert.FromBase64String(sig))) { Program.Log("update: bad signature"); return false; }
        var m = Parse(json);
        // Skip re-download if we've already staged this version (or newer) but can't restart into it.
        var staged = FindStaged(current);
        int stagedV = current;
        // If the staged manifest can't be re-read, stagedV stays at current.
        if (staged != null) try { stagedV = Parse(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(staged), "version.json"))).Version; } catch { }
        // Example: current 5 with 7 staged; a server version 7 stops here, while 8 goes on to
        // download.
        if (m.Version <= stagedV) return false;
        // The name may hold only word characters, dots and hyphens ending in .exe, so it can't add
        // path segments to the download URL.
        if (!Regex.IsMatch(m.File, @"^[\w.-]+\.exe$")) return false;
        var exe = Download(Base + "/" + m.File);
        if (Sha256(exe) != m.Sha256) { Program.Log("update: sha256 mismatch"); return false; }

        var dest = Path.Combine(Dir, m.Version.ToString());
        // Files go into a .tmp folder and move into place only after all three are written; a
        // leftover .tmp from an interrupted attempt is removed first.
        var tmp = dest + ".tmp";
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        File.WriteAllBytes(Path.Combine(tmp, "BrileTra.exe"), exe);
        File.WriteAllBytes(Path.Combine(tmp, "version.json"), json);
        File.WriteAllText(Path.Combine(tmp, "version.sig"), sig);
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.Move(tmp, dest);
        // Deleting the counter gives the new build a fresh set of attempts before Cleanup removes
        // other versions.
        MarkStartedOk(); Cleanup(m.Version);
        Program.Log("update: downloaded version " + m.Version);
        return true;
    }

    /// <summary>
    /// Only folders named as integers are considered, so .tmp folders remain; the kept version and
    /// the running exe's folder also survive. Example: folders 5, 6 and 7, running from 6, keep 7:
    /// only 5 is deleted.
    /// </summary>
    static void Cleanup(int keep)
    {
        string running = Path.GetDirectoryName(Application.ExecutablePath);
        foreach (var d in Directory.GetDirectories(Dir))
        {
            int v; if (!int.TryParse(Path.GetFileName(d), out v) || v == keep) continue;
            if (string.Equals(Path.GetFullPath(d).TrimEnd('\\'), Path.GetFullPath(running).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
            try { Directory.Delete(d, true); } catch { }
        }
    }
}
