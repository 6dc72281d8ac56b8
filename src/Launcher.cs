/*
 * Finds the game executable next to itself, shows a small status window, and on a background
 * thread fetches a JSON manifest, downloads changed files into the game folder, then starts the
 * game unless --update-only was passed. Manifest entries are filtered by SafePath and a 64-hex
 * SHA-256, compared with the local file, downloaded as files_base + hash + ".bin", checked for
 * size and hash, and written through a ".download" temp file. A tab-separated state file records
 * which paths the launcher installed and with which hash, so later runs leave alone Data files it
 * did not place and delete files dropped from the manifest. The manifest can also set the
 * realmlist, the WoW.mfil location and a new update URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

internal static class Launcher
{
    const string Version = "1.0";
    const string DefaultUpdateUrl = "https://wow.drareria.example/updates/manifest.json";
    /// <summary>
    /// Checked before the folder rules in SafePath, so even an Interface/ or Fonts/ path with one
    /// of these endings is refused.
    /// </summary>
    static readonly string[] BadExt = new string[] { ".exe", ".dll", ".bat", ".cmd", ".com", ".ps1", ".vbs", ".js", ".jse", ".wsf", ".scr", ".msi", ".lnk", ".reg", ".hta", ".cpl", ".sys" };
    /// <summary>
    /// Dir is the launcher's own base directory and the root for every relative path; the log is
    /// truncated at each start.
    /// </summary>
    static string Dir, LogPath;
    /// <summary>
    /// Shared with the worker thread, which touches them only through BeginInvoke in Status and
    /// SetBar.
    /// </summary>
    static Form form; static Label label; static ProgressBar bar;

    [STAThread]
    static int Main(string[] args)
    {
        Dir = AppDomain.CurrentDomain.BaseDirectory;
        LogPath = Path.Combine(Dir, "DrareriaLauncher.log");
        bool updateOnly = Array.IndexOf(args, "--update-only") >= 0;
        // A failed write is ignored so an unwritable folder does not stop the launch.
        try { File.WriteAllText(LogPath, "Drareria WoW Launcher " + Version + "  " + DateTime.Now + "\r\n"); } catch { }

        string wow = FindWow();
        // Shown before any form exists; the process exits with code 1.
        if (wow == null) { Fail("Put this launcher in your World of Warcraft folder (next to Wow.exe) and run it again."); return 1; }

        Application.EnableVisualStyles();
        form = new Form { Text = "Drareria WoW", Width = 440, Height = 140, FormBorderStyle = FormBorderStyle.FixedDialog,
                          MaximizeBox = false, MinimizeBox = true, StartPosition = FormStartPosition.CenterScreen,
                          BackColor = Color.FromArgb(24,16,10) };
        try { form.Icon = Icon.ExtractAssociatedIcon(wow); } catch { }
        label = new Label { Left = 16, Top = 14, Width = 400, Height = 36, ForeColor = Color.FromArgb(255,209,0),
                            Font = new Font("Segoe UI", 10f), Text = "Checking for updates..." };
        // Marquee until the first SetBar call switches it to Continuous.
        bar = new ProgressBar { Left = 16, Top = 56, Width = 392, Height = 18, Style = ProgressBarStyle.Marquee };
        form.Controls.Add(label); form.Controls.Add(bar);

        // Written by the worker thread and read after Application.Run returns; if the user closes
        // the window first, the background worker ends with the process.
        int exitCode = 0;
        // Work starts on Shown so the window is visible first, and runs on a thread so network
        // waits do not freeze the UI.
        form.Shown += delegate {
            new Thread(() => {
                bool ok = false;
                // An exception from Update, such as a non-https files_base or bad JSON, still
                // falls through to starting the game with ok left false.
                try { ok = Update(); }
                catch (Exception ex) { Log("ERROR " + ex); Status("Update failed - starting the game anyway."); Thread.Sleep(1500); }
                exitCode = ok ? 0 : 1;
                if (!updateOnly)
                {
                    try
                    {
                        Status("Starting World of Warcraft...");
                        ProcessStartInfo psi = new ProcessStartInfo(wow);
                        // Starts the executable directly with the game folder as working
                        // directory.
                        psi.WorkingDirectory = Dir; psi.UseShellExecute = false;
                        Process.Start(psi);
                    }
                    catch (Exception ex) { Log("START ERROR " + ex); exitCode = 1;
                        Status("Could not start " + Path.GetFileName(wow) + ": " + ex.Message); Thread.Sleep(4000); }
                    Thread.Sleep(800);
                }
                // Close is marshalled to the UI thread; the catch covers a form that is already
                // gone.
                try { form.BeginInvoke((MethodInvoker)delegate { form.Close(); }); } catch { }
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
        return exitCode;
    }

    /// <summary>
    /// Prefers the 64-bit exe on a 64-bit OS, then Wow.exe, then the 64-bit exe even on a 32-bit
    /// OS; null when neither exists.
    /// </summary>
    static string FindWow()
    {
        string w64 = Path.Combine(Dir, "Wow-64.exe");
        string w = Path.Combine(Dir, "Wow.exe");
        if (Environment.Is64BitOperatingSystem && File.Exists(w64)) return w64;
        if (File.Exists(w)) return w;
        return File.Exists(w64) ? w64 : null;
    }

    static bool Update()
    {
        // Applies to every later request in the process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
        Dictionary<string,string> ini = ReadIni();
        string url = ini.ContainsKey("update_url") ? ini["update_url"] : DefaultUpdateUrl;
        Log("update_url " + url);

        string json;
        // The tick value defeats cached manifests; "&" is used when the URL already has a query.
        // Timeout is 15 seconds.
        try { json = Encoding.UTF8.GetString(Download(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, 15000)); }
        catch (Exception ex) {
            Log("manifest download failed: " + ex.Message);
            Status("Update server not reachable - starting the game."); Thread.Sleep(1500);
            // An unreachable server counts as a failed update but the game still starts.
            return false;
        }
        JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        Dictionary<string,object> man = ser.Deserialize<Dictionary<string,object>>(json);
        string filesBase = Str(man, "files_base");
        // Default is the manifest URL up to and including its last '/', plus "files/".
        if (string.IsNullOrEmpty(filesBase)) filesBase = url.Substring(0, url.LastIndexOf('/') + 1) + "files/";
        // only accept an HTTPS base
        if (!filesBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new Exception("files_base must be https");

        List<string[]> files = new List<string[]>();
        object fobj;
        // A missing or non-array "files" leaves the list empty; non-object entries are skipped.
        if (man.TryGetValue("files", out fobj) && fobj is ArrayList)
            foreach (object e in (ArrayList)fobj)
            {
                Dictionary<string,object> f = e as Dictionary<string,object>;
                if (f == null) continue;
                // Str gives "" for missing keys, so an entry without a hash fails the regex; the
                // hash is lowercased to match Hex output.
                string p = Str(f, "path"), sha = Str(f, "sha256").ToLowerInvariant(), size = Str(f, "size");
                if (!SafePath(p) || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")) { Log("SKIP unsafe entry " + p); continue; }
                files.Add(new string[] { p, sha, size });
            }

        Dictionary<string,string> state = ReadState();   // files we installed previously
        Dictionary<string,string> newState = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        List<string[]> pending = new List<string[]>();
        foreach (string[] f in files)
        {
            string loc = Local(f[0]);
            // Already current: recorded as installed without downloading.
            if (File.Exists(loc) && Sha256File(loc) == f[1]) { newState[f[0]] = f[1]; continue; }
            // An existing Data file the launcher never recorded is treated as the user's own; it
            // is neither replaced nor added to the new state.
            if (File.Exists(loc) && !state.ContainsKey(f[0]) && f[0].StartsWith("Data/", StringComparison.OrdinalIgnoreCase))
            { Log("SKIP existing Data file not installed by launcher: " + f[0]); continue; }
            pending.Add(f);
        }

        // Sum of pending sizes only; every status line shows this batch total, not what remains.
        long total = 0; foreach (string[] f in pending) total += ParseLong(f[2]);
        bool ok = true; int idx = 0;
        if (pending.Count > 0) SetBar(0, pending.Count);
        foreach (string[] f in pending)
        {
            idx++;
            Status(string.Format("Downloading update {0} of {1}  ({2})", idx, pending.Count, MB(total)));
            string loc = Local(f[0]), tmp = loc + ".download";
            try
            {
                // Files are addressed by their hash; two-minute timeout.
                byte[] data = Download(filesBase + f[1] + ".bin", 120000);
                // An unparseable size becomes 0, so the check fails unless the download is empty.
                if (data.LongLength != ParseLong(f[2]) || Sha256(data) != f[1]) throw new Exception("checksum mismatch");
                Directory.CreateDirectory(Path.GetDirectoryName(loc));
                // Writing to the temp file first leaves the old file intact if the write fails;
                // the delete is needed because File.Move does not overwrite.
                File.WriteAllBytes(tmp, data);
                if (File.Exists(loc)) File.Delete(loc);
                File.Move(tmp, loc);
                newState[f[0]] = f[1];
                Log("UPDATED " + f[0]);
            }
            catch (Exception ex) { ok = false; Log("FAILED " + f[0] + ": " + ex.Message);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                // Keeping the old entry means the path is still treated as launcher-owned on the
                // next run.
                if (state.ContainsKey(f[0])) newState[f[0]] = state[f[0]]; }
            SetBar(idx, pending.Count);
        }

        // remove files that were removed/renamed in a newer version
        HashSet<string> current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Includes paths skipped above, so those are never deleted here.
        foreach (string[] f in files) current.Add(f[0]);
        foreach (KeyValuePair<string,string> kv in state)
        {
            // State-file paths that fail SafePath are never turned into deletions.
            if (current.Contains(kv.Key) || !SafePath(kv.Key)) continue;
            string loc = Local(kv.Key);
            try {
                // Deletes only if the file still has the recorded hash, so user-changed files stay
                // and drop out of the state; a failed delete keeps the entry for another try.
                if (File.Exists(loc) && Sha256File(loc) == kv.Value) { File.Delete(loc); Log("REMOVED " + kv.Key); RemoveEmptyDirs(Path.GetDirectoryName(loc)); }
            } catch (Exception ex) { Log("could not remove " + kv.Key + ": " + ex.Message); newState[kv.Key] = kv.Value; }
        }

        WriteState(newState);

        string realm = Str(man, "realmlist");
        // Host of 3 to 100 characters with optional port; empty or other values are ignored.
        if (Regex.IsMatch(realm, @"^[A-Za-z0-9.\-]{3,100}(:\d{1,5})?$")) SetRealmlist(realm);
        string streamLoc = Str(man, "stream_location");
        // Must end with '/'; anything else leaves WoW.mfil untouched.
        if (Regex.IsMatch(streamLoc, @"^https?://[A-Za-z0-9.\-]+(:\d{1,5})?/[A-Za-z0-9._/\-]*/$"))
            SetStreamLocation(streamLoc);

        string newUrl = Str(man, "update_url");
        // Persisted only when https and different; it takes effect on the next run.
        if (newUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && newUrl != url)
        { ini["update_url"] = newUrl; WriteIni(ini); Log("update_url -> " + newUrl); }

        string msg = Str(man, "message");
        Status(pending.Count == 0 ? (msg != "" ? msg : "Up to date.") : (ok ? "Updated " + pending.Count + " file(s)." : "Some updates failed - see DrareriaLauncher.log"));
        // Longer pause when there is something to read.
        Thread.Sleep(pending.Count == 0 && msg == "" ? 300 : 1500);
        return ok;
    }

    /// <summary>
    /// Accepts only relative forward-slash paths under Interface/ or Fonts/, or .mpq files under
    /// Data/; "Data/patch-4.MPQ" passes because the extension is lowercased, "Data/readme.txt"
    /// fails.
    /// </summary>
    static bool SafePath(string p)
    {
        if (string.IsNullOrEmpty(p) || p.Length > 240) return false;
        // ".." is rejected anywhere, including inside names such as "a..b".
        if (p.Contains("\\") || p.Contains("..") || p.Contains(":") || p.StartsWith("/")) return false;
        if (!Regex.IsMatch(p, @"^[A-Za-z0-9 _.\-/()]+$")) return false;
        string ext = Path.GetExtension(p).ToLowerInvariant();
        foreach (string b in BadExt) if (ext == b) return false;
        if (p.StartsWith("Interface/", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith("Fonts/", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith("Data/", StringComparison.OrdinalIgnoreCase)) return ext == ".mpq";
        return false;
    }

    /// <summary>
    /// Maps a manifest path to OS separators under Dir.
    /// </summary>
    static string Local(string p) { return Path.Combine(Dir, p.Replace('/', Path.DirectorySeparatorChar)); }

    /// <summary>
    /// Walks upward from d deleting empty folders, stopping at Dir, at a protected folder name or
    /// at the first non-empty folder.
    /// </summary>
    static void RemoveEmptyDirs(string d)
    {
        // Trailing backslashes are trimmed so the length comparison does not depend on how Dir
        // ends.
        string root = Path.GetFullPath(Dir).TrimEnd('\\');
        while (!string.IsNullOrEmpty(d) && Path.GetFullPath(d).TrimEnd('\\').Length > root.Length)
        {
            string b = Path.GetFileName(d);
            // The game's Interface, AddOns, Data and Fonts folders are kept even when empty.
            if (b.Equals("AddOns", StringComparison.OrdinalIgnoreCase) || b.Equals("Interface", StringComparison.OrdinalIgnoreCase)
                || b.Equals("Data", StringComparison.OrdinalIgnoreCase) || b.Equals("Fonts", StringComparison.OrdinalIgnoreCase)) break;
            if (Directory.GetFileSystemEntries(d).Length > 0) break;
            Directory.Delete(d);
            d = Path.GetDirectoryName(d);
        }
    }

    /// <summary>
    /// Replaces every existing SET realmlist line, or inserts one at the top; the file is written
    /// only when something changed.
    /// </summary>
    static void SetRealmlist(string realm)
    {
        string wtf = Path.Combine(Dir, "WTF"); Directory.CreateDirectory(wtf);
        string cfg = Path.Combine(wtf, "Config.wtf");
        List<string> lines = File.Exists(cfg) ? new List<string>(File.ReadAllLines(cfg)) : new List<string>();
        // For realm "a.b:3724" this gives SET realmlist "a.b:3724".
        string want = "SET realmlist \"" + realm + "\"";
        bool found = false, changed = false;
        for (int i = 0; i < lines.Count; i++)
            if (Regex.IsMatch(lines[i], @"^\s*SET\s+realmlist\s", RegexOptions.IgnoreCase))
            { found = true; if (lines[i] != want) { lines[i] = want; changed = true; } }
        if (!found) { lines.Insert(0, want); changed = true; }
        if (changed) { File.WriteAllLines(cfg, lines.ToArray()); Log("realmlist -> " + realm); }
    }

    /// <summary>
    /// Needs an existing WoW.mfil with a manifest_partial value; the file is rewritten to four
    /// lines keeping only that value, with \n endings and UTF-8 without BOM.
    /// </summary>
    static void SetStreamLocation(string loc)
    {
        string mfil = Path.Combine(Dir, "WoW.mfil");
        if (!File.Exists(mfil)) return;
        string content = File.ReadAllText(mfil);
        Match m = Regex.Match(content, @"manifest_partial=(\S+)");
        if (!m.Success) return;
        string updated = "version=2\nserver=drareria\n\tlocation=" + loc + "\nmanifest_partial=" + m.Groups[1].Value;
        if (content == updated) return;
        File.WriteAllText(mfil, updated, new UTF8Encoding(false));
        Log("WoW.mfil location -> " + loc);
    }

    static byte[] Download(string url, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
        // With redirects off, a 3xx response reaches the status check below and throws.
        req.UserAgent = "DrareriaWoWLauncher/" + Version; req.AllowAutoRedirect = false;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            // Any status other than 200 throws, including other 2xx codes.
            if (resp.StatusCode != HttpStatusCode.OK) throw new Exception("HTTP " + (int)resp.StatusCode);
            // The whole body is buffered in memory.
            s.CopyTo(ms); return ms.ToArray();
        }
    }
    static string Sha256(byte[] d) { using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(d)); }
    static string Sha256File(string p) { using (SHA256 h = SHA256.Create()) using (FileStream fs = File.OpenRead(p)) return Hex(h.ComputeHash(fs)); }
    /// <summary>
    /// Lowercase hex, the form manifest hashes are normalised to.
    /// </summary>
    static string Hex(byte[] b) { StringBuilder sb = new StringBuilder(b.Length * 2); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
    static long ParseLong(string s) { long v; return long.TryParse(s, out v) ? v : 0; }
    /// <summary>
    /// Below 1 MiB shows b/1024+1 KB, so 1536 bytes gives "2 KB" and 0 gives "1 KB"; the MB figure
    /// uses the current culture's decimal separator.
    /// </summary>
    static string MB(long b) { return b >= 1 << 20 ? (b / 1048576.0).ToString("0.0") + " MB" : (b / 1024 + 1) + " KB"; }
    /// <summary>
    /// Missing or null keys yield "" so callers can use string tests without null checks.
    /// </summary>
    static string Str(Dictionary<string,object> d, string k)
    { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }

    static Dictionary<string,string> ReadState()
    {
        Dictionary<string,string> h = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        string p = Path.Combine(Dir, "DrareriaLauncher.state");
        // Lines without exactly one tab are ignored; keys are case-insensitive and later
        // duplicates win.
        if (File.Exists(p)) foreach (string l in File.ReadAllLines(p)) { string[] pt = l.Split('\t'); if (pt.Length == 2) h[pt[0]] = pt[1]; }
        return h;
    }
    static void WriteState(Dictionary<string,string> s)
    {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string,string> kv in s) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
        File.WriteAllText(Path.Combine(Dir, "DrareriaLauncher.state"), sb.ToString());
    }

    static Dictionary<string,string> ReadIni()
    {
        Dictionary<string,string> h = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        string p = Path.Combine(Dir, "launcher.ini");
        if (File.Exists(p)) foreach (string l in File.ReadAllLines(p))
        { int eq = l.IndexOf('='); if (eq > 0 && !l.TrimStart().StartsWith(";")) h[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim(); }
        return h;
    }
    static void WriteIni(Dictionary<string,string> d)
    {
        // The whole file is regenerated, so earlier comments and ignored lines are lost.
        StringBuilder sb = new StringBuilder("; Drareria WoW Launcher settings (the server can update these)\r\n");
        foreach (KeyValuePair<string,string> kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
        File.WriteAllText(Path.Combine(Dir, "launcher.ini"), sb.ToString());
    }

    static void Log(string s) { try { File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n"); } catch { } }
    static void Status(string s)
    {
        Log(s);
        // Logs, then updates the label asynchronously on the UI thread.
        try { form.BeginInvoke((MethodInvoker)delegate { label.Text = s; }); } catch { }
    }
    static void SetBar(int v, int max)
    {
        try { form.BeginInvoke((MethodInvoker)delegate { bar.Style = ProgressBarStyle.Continuous;
              // Maximum is at least 1 and Value is clamped to it, so SetBar(0, 0) cannot throw.
              bar.Maximum = Math.Max(1, max); bar.Value = Math.Min(v, bar.Maximum); }); } catch { }
    }
    static void Fail(string s) { Log(s); MessageBox.Show(s, "Drareria WoW", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
}
