using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Elderen;
using Xunit;

public class LauncherTests
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    const string SetupPath = "game.example/download/windows/Elderen-Setup-1.0.1.exe";

    // A release signed with the stand-in release key.
    static Release Sign(string version = "1.0.1", string url = "https://" + SetupPath, string sha256 = null, long size = 4096)
    {
        var r = new Release { version = version, url = url, sha256 = sha256 ?? new string('a', 64), size = size };
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(Root, "stubs/release-key.xml")));
            r.signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(Launcher.Canonical(r)), "SHA256"));
        }
        return r;
    }

    // A fresh LocalApplicationData, with the Edge stand-in in place or not; returns Edge's folder in it.
    static string DataHome(bool edge)
    {
        var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var dir = Directory.CreateDirectory(Path.Combine(home, "Microsoft/Edge/Application")).FullName;
        if (edge) File.Copy(Path.Combine(Root, "stubs/msedge.exe"), Path.Combine(dir, "msedge.exe"));
        return dir;
    }

    // What the Edge stand-in in dir was started with, once it has run.
    static string EdgeArgs(string dir)
    {
        var file = Path.Combine(dir, "args.txt");
        for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
        return File.ReadAllText(file).Trim();
    }

    // Answers the next message box as a user would, from another thread.
    static void Answer(DialogResult result)
    {
        new Thread(() =>
        {
            for (int i = 0; i < 200 && Application.OpenForms.Count == 0; i++) Thread.Sleep(50);
            var box = Application.OpenForms[0];
            box.Invoke((Action)(() => box.DialogResult = result));
        }) { IsBackground = true }.Start();
    }

    static int Run(out string output, params string[] args)
    {
        var saved = Console.Out; var writer = new StringWriter();
        Console.SetOut(writer);
        try { return Launcher.Main(args); }
        finally { Console.SetOut(saved); output = writer.ToString().Trim(); }
    }

    [Fact]
    public void VersionPrintsOneZeroZero()
    {
        string output;
        Assert.Equal(0, Run(out output, "--version"));
        Assert.Equal("1.0.0", output);
    }

    [Fact]
    public void VerifyManifestAcceptsSignedAndRejectsChanged()
    {
        string file = Path.GetTempFileName(), output;
        var release = Sign();
        File.WriteAllText(file, new JavaScriptSerializer().Serialize(release));
        Assert.Equal(0, Run(out output, "--verify-manifest", file));
        Assert.Equal("VALID", output);
        release.size++;
        File.WriteAllText(file, new JavaScriptSerializer().Serialize(release));
        Assert.Equal(2, Run(out output, "--verify-manifest", file));
        Assert.Equal("INVALID", output);
    }

    [Fact]
    public void ValidRejectsEachBrokenRule()
    {
        foreach (var size in new long[] { 1024, 100 * 1024 * 1024 }) Assert.True(Launcher.Valid(Sign(size: size)));
        foreach (var r in new[] { Sign(version: "1.0"), Sign(sha256: new string('A', 64)), Sign(size: 1023), Sign(size: 100 * 1024 * 1024 + 1),
            Sign(url: "http://" + SetupPath), Sign(url: "https://game.example.org/download/windows/Elderen-Setup-1.0.1.exe"),
            Sign(url: "https://game.example:8443/download/windows/Elderen-Setup-1.0.1.exe"), Sign(url: "https://user@" + SetupPath),
            Sign(url: "https://" + SetupPath + "?x=1"), Sign(url: "https://" + SetupPath + "#x"), Sign(url: "https://game.example/download/windows/Other-1.0.1.exe") })
            Assert.False(Launcher.Valid(r), r.version + " " + r.sha256 + " " + r.size + " " + r.url);
    }

    [Fact]
    public void ResolveBrowserFindsEdgeOrSystemBrowser()
    {
        string output;
        DataHome(true);
        Assert.Equal(0, Run(out output, "--resolve-browser"));
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), output);
        Assert.True(File.Exists(output));
        DataHome(false);
        Assert.Equal(0, Run(out output, "--resolve-browser"));
        Assert.Equal("system-browser", output);
    }

    [Fact]
    public void StartOpensGameInEdge()
    {
        string output, dir = DataHome(true);
        Assert.Equal(0, Run(out output));
        Assert.Equal("--app=https://game.example/game.html --no-first-run", EdgeArgs(dir));
    }

    [Fact]
    public void StartWithoutBrowserShowsMessage()
    {
        string output, path = Environment.GetEnvironmentVariable("PATH");
        DataHome(false);
        Environment.SetEnvironmentVariable("PATH", "");
        Answer(DialogResult.OK);
        try { Assert.Equal(1, Run(out output)); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
