/*
 * Exercises the launcher end to end through a shared Stage fixture. Each test builds a served site
 * from a manifest object, lays out a game folder, runs the launcher and then checks files on disk,
 * the log, the state file and how many requests the site received. All tests share one fixture
 * instance, so each uses its own site and folder name to keep folders and request counts apart.
 * Several tests run the launcher twice and change the served manifest or the local files in
 * between, to check how the second run uses what the first run recorded.
 */
using System.IO;
using Xunit;

public class LauncherTests : IClassFixture<Stage>
{
    readonly Stage stage;
    public LauncherTests(Stage stage) { this.stage = stage; }

    /// <summary>
    /// Returns an empty string for a missing file, so an assertion that expects "" passes whether
    /// the file is absent or empty.
    /// </summary>
    static string Read(string game, string file) { string p = Path.Combine(game, file); return File.Exists(p) ? File.ReadAllText(p) : ""; }
    /// <summary>
    /// Checks for files and folders alike, so tests can confirm that whole directories were pruned.
    /// </summary>
    static bool Exists(string game, string path) { return File.Exists(Path.Combine(game, path)) || Directory.Exists(Path.Combine(game, path)); }
    /// <summary>
    /// Creates the parent folders first, because the game folder starts with only the named
    /// executables.
    /// </summary>
    static void Write(string game, string file, string text)
    { string p = Path.Combine(game, file); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); }

    [Fact]
    public void WithoutWowTheBoxShowsAndNothingIsRequested()
    {
        // No executable names are passed, so there is no Wow.exe. The expected exit code 1 and
        // zero requests show the run stops before contacting the site.
        string game = stage.Game("nowow", stage.Site("nowow", new { }));
        Assert.Equal(1, stage.Run(game, true));
        Assert.Contains("next to Wow.exe", Read(game, "DrareriaLauncher.log"));
        Assert.Equal(0, stage.Requests("/nowow/"));
    }

    [Fact]
    public void MissingAndChangedFilesAreInstalledAndRecorded()
    {
        // The four entries are a new file, a file whose local copy differs, a new Data archive,
        // and a file already identical on disk. Only the first three are fetched, which gives 3
        // requests and "Updated 3 file(s).".
        object[] files = { stage.Entry("update", "Interface/AddOns/New/New.lua", "new"), stage.Entry("update", "Fonts/FRIZQT__.TTF", "font v2"),
                           stage.Entry("update", "Data/patch-Z.mpq", "archive"), stage.Entry("update", "Interface/AddOns/Same/Same.lua", "same") };
        string game = stage.Game("update", stage.Site("update", new { files }), "Wow.exe");
        Write(game, "Fonts/FRIZQT__.TTF", "font v1"); Write(game, "Interface/AddOns/Same/Same.lua", "same");
        Assert.Equal(0, stage.Run(game, false, "--update-only"));
        Assert.Equal("new", Read(game, "Interface/AddOns/New/New.lua")); Assert.Equal("font v2", Read(game, "Fonts/FRIZQT__.TTF"));
        Assert.Equal("archive", Read(game, "Data/patch-Z.mpq"));
        Assert.Contains("Updated 3 file(s).", Read(game, "DrareriaLauncher.log"));
        Assert.Equal(3, stage.Requests("/update/files/"));
        string state = Read(game, "DrareriaLauncher.state");
        // Every entry, including the unchanged one, is recorded as path, tab, SHA-256 of the
        // content and CRLF.
        foreach (string f in new[] { "Interface/AddOns/New/New.lua\t" + Stage.Sha("new"), "Fonts/FRIZQT__.TTF\t" + Stage.Sha("font v2"),
                                     "Data/patch-Z.mpq\t" + Stage.Sha("archive"), "Interface/AddOns/Same/Same.lua\t" + Stage.Sha("same") })
            Assert.Contains(f + "\r\n", state);

        // The second run uses the same manifest. The request count stays at 3, showing that
        // matching files and state cause no downloads.
        Assert.Equal(0, stage.Run(game, false, "--update-only"));
        Assert.Contains("Up to date.", Read(game, "DrareriaLauncher.log"));
        Assert.Equal(3, stage.Requests("/update/files/"));
    }

    [Fact]
    public void FilesThatLeftTheManifestAreRemovedUnlessChanged()
    {
        object[] files = { stage.Entry("removal", "Interface/AddOns/Old/Sub/Old.lua", "old"), stage.Entry("removal", "Interface/AddOns/Mine/Mine.lua", "mine") };
        string game = stage.Game("removal", stage.Site("removal", new { files }), "Wow.exe");
        Assert.Equal(0, stage.Run(game, false, "--update-only"));
        Write(game, "Interface/AddOns/Mine/Mine.lua", "edited by the player");
        // Serving an empty list drops both entries. Old.lua still matches its record, so it is
        // deleted along with its emptied folders up to Old, while AddOns remains. Mine.lua was
        // edited by the player, so it is kept. The state file ends empty.
        stage.Site("removal", new { files = new object[0] });
        Assert.Equal(0, stage.Run(game, false, "--update-only"));
        Assert.False(Exists(game, "Interface/AddOns/Old"));
        Assert.True(Exists(game, "Interface/AddOns"));
        Assert.Equal("edited by the player", Read(game, "Interface/AddOns/Mine/Mine.lua"));
        Assert.Contains("REMOVED Interface/AddOns/Old/Sub/Old.lua", Read(game, "DrareriaLauncher.log"));
        Assert.Equal("", Read(game, "DrareriaLauncher.state"));
    }

    [Fact]
    public void ServerSettingsAreApplied()
    {
        string next = "https://localhost:" + stage.Port + "/settings2/manifest.json";
        string url = stage.Site("settings", new { realmlist = "logon.drareria.test:3724", stream_location = "http://stream.drareria.test/wow/", update_url = next });
        string game = stage.Game("settings", url, "Wow.exe");
        // The lowercase "set realmlist" line is expected to be rewritten in place as uppercase SET
        // with a quoted value. The other lines keep their text and order.
        Write(game, "WTF/Config.wtf", "SET locale \"enUS\"\r\nset realmlist old.host\r\nSET gxWindow \"1\"\r\n");
        // This file uses LF line endings. The expected result keeps version and manifest_partial,
        // sets server=drareria and writes the location line with a leading tab, with no trailing
        // newline.
        Write(game, "WoW.mfil", "version=2\nserver=old\nlocation=http://old.host/\nmanifest_partial=wow-12340-0C3.mfil\n");
        Assert.Equal(0, stage.Run(game, false, "--update-only"));
        Assert.Equal(new[] { "SET locale \"enUS\"", "SET realmlist \"logon.drareria.test:3724\"", "SET gxWindow \"1\"" }, File.ReadAllLines(Path.Combine(game, "WTF", "Config.wtf")));
        Assert.Equal("version=2\nserver=drareria\n\tlocation=http://stream.drareria.test/wow/\nmanifest_partial=wow-12340-0C3.mfil", Read(game, "WoW.mfil"));
        // The manifest's update_url is expected in launcher.ini as a CRLF-terminated line.
        Assert.Contains("update_url=" + next + "\r\n", Read(game, "launcher.ini"));
    }

    [Fact]
    public void TheGameStartsAfterTheUpdate()
    {
        string url = stage.Site("start", new { });
        // Both executables exist, and the expected text names Wow-64.exe with an empty argument
        // list.
        string game = stage.Game("start", url, "Wow.exe", "Wow-64.exe");
        Assert.Equal(0, stage.Run(game, false));
        Assert.Equal("Wow-64.exe started in " + game + " with args: \n", Read(game, "wow-started.txt"));

        // With --update-only the run still exits 0, but nothing is started.
        string only = stage.Game("update-only", url, "Wow.exe");
        Assert.Equal(0, stage.Run(only, false, "--update-only"));
        Assert.False(Exists(only, "wow-started.txt"));

        // Wow.exe holds plain text, so starting it fails: the exit code is 1 and START ERROR is
        // logged.
        string broken = stage.Game("broken", url);
        Write(broken, "Wow.exe", "not a program");
        Assert.Equal(1, stage.Run(broken, false));
        Assert.Contains("START ERROR", Read(broken, "DrareriaLauncher.log"));
    }

    [Fact]
    public void AnUnreachableServerStillStartsTheGame()
    {
        // Nothing answers on port 1, so the update fails and the exit code is 1, yet Wow.exe is
        // still started.
        string game = stage.Game("unreachable", "https://localhost:1/manifest.json", "Wow.exe");
        Assert.Equal(1, stage.Run(game, false));
        Assert.Contains("Update server not reachable", Read(game, "DrareriaLauncher.log"));
        Assert.StartsWith("Wow.exe started", Read(game, "wow-started.txt"));
    }

    [Fact]
    public void UnsafeEntriesAndForeignDataArchivesAreSkipped()
    {
        // The paths cover a parent segment, a backslash, a drive letter, a leading slash, a .dll
        // under AddOns, a WTF target and a non-archive file under Data.
        string[] unsafePaths = { "Interface/../Evil.lua", "Interface\\Evil.lua", "C:/Interface/Evil.lua", "/Interface/Evil.lua",
                                 "Interface/AddOns/Evil/Evil.dll", "WTF/Evil.lua", "Data/Evil.txt" };
        object[] files = new object[unsafePaths.Length + 2];
        for (int i = 0; i < unsafePaths.Length; i++) files[i] = stage.Entry("unsafe", unsafePaths[i], "evil " + i);
        // This entry has a safe path but a malformed hash, and it is logged as unsafe too.
        files[unsafePaths.Length] = new { path = "Interface/AddOns/Evil/Bad.lua", sha256 = "not-a-hash", size = 1 };
        files[unsafePaths.Length + 1] = stage.Entry("unsafe", "Data/patch-A.mpq", "server archive");
        string game = stage.Game("unsafe", stage.Site("unsafe", new { files }), "Wow.exe");
        // The player's own archive is not in the state file, so it is left alone even though the
        // manifest lists that path.
        Write(game, "Data/patch-A.mpq", "player archive");
        Assert.Equal(0, stage.Run(game, false, "--update-only"));
        string log = Read(game, "DrareriaLauncher.log");
        foreach (string p in unsafePaths) Assert.Contains("SKIP unsafe entry " + p + "\r\n", log);
        Assert.Contains("SKIP unsafe entry Interface/AddOns/Evil/Bad.lua", log);
        Assert.Contains("SKIP existing Data file not installed by launcher: Data/patch-A.mpq", log);
        Assert.Equal("player archive", Read(game, "Data/patch-A.mpq"));
        // No request reaches the site, so every entry is rejected before any download.
        Assert.Equal(0, stage.Requests("/unsafe/files/"));
        Assert.Equal("", Read(game, "DrareriaLauncher.state"));
    }

    [Fact]
    public void ABodyWithAWrongSizeOrHashIsNotInstalled()
    {
        string game = stage.Game("badbody", stage.Site("badbody", new { files = new[] { stage.Entry("badbody", "Interface/AddOns/A/A.lua", "v1") } }), "Wow.exe");
        Assert.Equal(0, stage.Run(game, false, "--update-only"));
        string state = Read(game, "DrareriaLauncher.state");
        // The size 3 contradicts "v2", which is 2 characters long. B's body "delivered" has the
        // promised size of 9 but not the hash of "promised".
        object wrongSize = new { path = "Interface/AddOns/A/A.lua", sha256 = Stage.Sha("v2"), size = 3 };
        // The return value is discarded. The call only publishes the v2 body, so A fails on the
        // size check and not because the body is missing.
        stage.Entry("badbody", "Interface/AddOns/A/A.lua", "v2");
        string sha = Stage.Sha("promised");
        File.WriteAllText(Path.Combine(stage.Root, "www", "badbody", "files", sha + ".bin"), "delivered");
        stage.Site("badbody", new { files = new[] { wrongSize, new { path = "Interface/AddOns/B/B.lua", sha256 = sha, size = 9 } } });
        // Both entries fail: A keeps v1, B's folder is never created and the state file stays
        // byte-for-byte the same.
        Assert.Equal(1, stage.Run(game, false, "--update-only"));
        Assert.Equal("v1", Read(game, "Interface/AddOns/A/A.lua"));
        Assert.False(Exists(game, "Interface/AddOns/B"));
        Assert.Equal(state, Read(game, "DrareriaLauncher.state"));
        Assert.Contains("FAILED Interface/AddOns/B/B.lua: checksum mismatch", Read(game, "DrareriaLauncher.log"));
    }

    [Fact]
    public void AFilesBaseThatIsNotHttpsFailsTheUpdate()
    {
        object[] files = { stage.Entry("plain", "Interface/AddOns/P/P.lua", "plain") };
        // files_base points downloads at an http address, which fails the whole update before
        // anything is installed.
        string game = stage.Game("plain", stage.Site("plain", new { files_base = "http://localhost:" + stage.Port + "/plain/files/", files }), "Wow.exe");
        Assert.Equal(1, stage.Run(game, false, "--update-only"));
        Assert.Contains("files_base must be https", Read(game, "DrareriaLauncher.log"));
        Assert.False(Exists(game, "Interface/AddOns/P/P.lua"));
    }
}
