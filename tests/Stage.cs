using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

// One Xvfb and one update server stand-in (stubs/server.py on a free localhost port) for all tests, with HOME
// in a temporary folder whose Mono store trusts the server's certificate. Each test lays out its own game
// folder and its own site under the served folder, and runs the built Launcher.exe with mono as users do.
public sealed class Stage : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("drareria-tests.").FullName;
    public readonly int Port;
    readonly string repo, exe, display;
    readonly StringBuilder serverLog = new StringBuilder();
    readonly List<Process> started = new List<Process>();

    public Stage()
    {
        DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory);   // tests/bin/<Configuration>/net10.0/
        repo = bin.Parent.Parent.Parent.Parent.FullName;
        exe = Path.Combine(repo, "src", "bin", bin.Parent.Name, "net48", "Launcher.exe");
        Directory.CreateDirectory(Path.Combine(Root, "home")); Directory.CreateDirectory(Path.Combine(Root, "www"));
        display = ":" + Start("Xvfb", "-displayfd 1 -nolisten tcp", Root).StandardOutput.ReadLine();
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); Port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Process server = Start("python3", Path.Combine(repo, "stubs", "server.py") + " " + Port + " " + Path.Combine(Root, "www"), Root);
        server.ErrorDataReceived += (s, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
        server.BeginErrorReadLine();
        // The server listens once its certificate is trusted.
        for (int i = 0; ; i++)
            try { new TcpClient("localhost", Port).Dispose(); break; }
            catch (SocketException) { Assert.False(server.HasExited || i > 300, "update server stand-in did not start"); Thread.Sleep(100); }
    }

    Process Start(string file, string args, string dir)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["HOME"] = Path.Combine(Root, "home"); psi.Environment["DISPLAY"] = display ?? "";
        Process p = Process.Start(psi); lock (started) started.Add(p); return p;
    }

    // Lays out a game folder: Launcher.exe, the Wow.exe stand-in under each name given, launcher.ini with the update URL.
    public string Game(string name, string url, params string[] wows)
    {
        string game = Directory.CreateDirectory(Path.Combine(Root, "games", name)).FullName;
        File.Copy(exe, Path.Combine(game, "Launcher.exe"));
        foreach (string w in wows) File.Copy(Path.Combine(repo, "stubs", "Wow.exe"), Path.Combine(game, w));
        File.WriteAllText(Path.Combine(game, "launcher.ini"), "update_url=" + url + "\r\n");
        return game;
    }

    // Runs mono Launcher.exe in the game folder and waits for its exit code; answerBox presses Return on its message box.
    public int Run(string game, bool answerBox, params string[] args)
    {
        Process p = Start("mono", "Launcher.exe " + string.Join(" ", args), game);
        if (answerBox) Assert.True(Start("xdotool", "search --sync --onlyvisible --name \"Drareria WoW\" windowfocus --sync key Return", game).WaitForExit(30000), "no message box");
        Assert.True(p.WaitForExit(60000), "the launcher did not exit");
        return p.ExitCode;
    }

    // Serves a manifest as www/<site>/manifest.json and returns its URL.
    public string Site(string site, object manifest)
    {
        Directory.CreateDirectory(Path.Combine(Root, "www", site, "files"));
        File.WriteAllText(Path.Combine(Root, "www", site, "manifest.json"), JsonSerializer.Serialize(manifest));
        return "https://localhost:" + Port + "/" + site + "/manifest.json";
    }

    // Serves a body as www/<site>/files/<sha256>.bin and returns its manifest entry.
    public object Entry(string site, string path, string body)
    {
        string sha = Sha(body);
        Directory.CreateDirectory(Path.Combine(Root, "www", site, "files"));
        File.WriteAllText(Path.Combine(Root, "www", site, "files", sha + ".bin"), body);
        return new { path, sha256 = sha, size = body.Length };
    }

    public static string Sha(string body) { return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body))); }

    // Counts the server's request lines that contain the text.
    public int Requests(string text)
    {
        lock (serverLog) { int n = 0; foreach (string l in serverLog.ToString().Split('\n')) if (l.Contains(text)) n++; return n; }
    }

    public void Dispose()
    {
        foreach (Process p in started) try { p.Kill(true); } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }
}
