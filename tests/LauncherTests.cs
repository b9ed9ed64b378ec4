using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Elderen;
using Xunit;
using static System.Windows.Forms.DialogResult;

public class LauncherTests
{
    /// <summary>
    /// Four levels above the test binaries, where the stubs folder sits.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    const string SetupPath = "/download/windows/Elderen-Setup-1.0.1.exe";
    const string Manifest = "/srv/game.example/download/windows/launcher.json"; // published by stubs/game-host.sh
    static string Home { get { return Environment.GetEnvironmentVariable("XDG_DATA_HOME"); } }

    // A release signed with the stand-in release key.
    static Release Sign(string version = "1.0.1", string url = "https://game.example" + SetupPath, string sha256 = null, long size = 4096)
    {
        // The default hash is 64 lowercase hex digits, so it has the right shape without matching
        // any real setup.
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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var dir = Directory.CreateDirectory(Path.Combine(Home, "Microsoft/Edge/Application")).FullName;
        if (edge) File.Copy(Path.Combine(Root, "stubs/msedge.exe"), Path.Combine(dir, "msedge.exe"));
        return dir;
    }

    // The file's text, once a stand-in has written it.
    static string WaitFor(string file)
    {
        // Polls up to 100 times at 100 ms, about 10 seconds; if the file never appears,
        // ReadAllText throws and the test fails.
        for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
        return File.ReadAllText(file).Trim();
    }

    // Answers the next message boxes in turn as a user would, from another thread.
    static void Answer(params DialogResult[] results)
    {
        new Thread(() =>
        {
            foreach (var result in results)
            {
                // Waits up to about 10 seconds (200 × 50 ms) for the launcher to open a box.
                for (int i = 0; i < 200 && Application.OpenForms.Count == 0; i++) Thread.Sleep(50);
                var box = Application.OpenForms[0];
                // The form belongs to the launcher's thread, so the result is set through Invoke;
                // setting DialogResult closes the modal box with that answer.
                box.Invoke((Action)(() => box.DialogResult = result));
                // Waits for the box to close before the next answer, so each result reaches its
                // own box.
                for (int i = 0; i < 200 && Application.OpenForms.Count > 0; i++) Thread.Sleep(50);
            }
        }) { IsBackground = true }.Start();
    }

    // What Launcher.Main prints, once it has returned code.
    static string Run(int code, params string[] args)
    {
        var saved = Console.Out; var writer = new StringWriter();
        Console.SetOut(writer);
        // The finally block restores the console even when Main throws or the exit code assertion
        // fails.
        try { Assert.Equal(code, Launcher.Main(args)); }
        finally { Console.SetOut(saved); }
        return writer.ToString().Trim();
    }

    [Fact]
    public void VersionPrintsOneZeroZero()
    {
        Assert.Equal("1.0.0", Run(0, "--version"));
    }

    [Fact]
    public void VerifyManifestAcceptsSignedAndRejectsChanged()
    {
        var file = Path.GetTempFileName(); var release = Sign();
        File.WriteAllText(file, new JavaScriptSerializer().Serialize(release));
        Assert.Equal("VALID", Run(0, "--verify-manifest", file));
        // Changing size after signing changes the canonical text, so the signature no longer
        // matches and Main exits with 2.
        release.size++;
        File.WriteAllText(file, new JavaScriptSerializer().Serialize(release));
        Assert.Equal("INVALID", Run(2, "--verify-manifest", file));
    }

    [Fact]
    public void ValidRejectsEachBrokenRule()
    {
        // Sizes 1024 and 100 MiB pass while 1023 and 100 MiB + 1 fail below, so the accepted range
        // is inclusive at both ends.
        foreach (var size in new long[] { 1024, 100 * 1024 * 1024 }) Assert.True(Launcher.Valid(Sign(size: size)));
        // Each case breaks one rule: a two-part version, an uppercase hash, a size out of range,
        // or a URL that is not plain https to game.example with the expected setup path.
        foreach (var r in new[] { Sign(version: "1.0"), Sign(sha256: new string('A', 64)), Sign(size: 1023), Sign(size: 100 * 1024 * 1024 + 1),
            Sign(url: "http://game.example" + SetupPath), Sign(url: "https://game.example.org" + SetupPath), Sign(url: "https://game.example:8443" + SetupPath),
            Sign(url: "https://user@game.example" + SetupPath), Sign(url: "https://game.example" + SetupPath + "?x=1"),
            Sign(url: "https://game.example" + SetupPath + "#x"), Sign(url: "https://game.example/download/windows/Other-1.0.1.exe") })
            Assert.False(Launcher.Valid(r), r.version + " " + r.sha256 + " " + r.size + " " + r.url);
    }

    [Fact]
    public void ResolveBrowserFindsEdgeOrSystemBrowser()
    {
        DataHome(true);
        var output = Run(0, "--resolve-browser");
        // With the Edge copy in place, the resolved path lies inside the fresh data folder.
        Assert.StartsWith(Home, output);
        Assert.True(File.Exists(output));
        DataHome(false);
        Assert.Equal("system-browser", Run(0, "--resolve-browser"));
    }

    [Fact]
    public void StartInstallsNewerRelease()
    {
        DataHome(true);
        // Answers are queued before Run, because Main blocks on the modal box.
        Answer(Yes);
        Run(0);
        Assert.Equal("ran", WaitFor(Path.Combine(Home, "Elderen Online/updates/setup-ran.txt")));
    }

    // No update runs (none published, declined, a setup unlike its manifest, not newer): the game opens in Edge.
    [Fact]
    public void StartOpensGameInEdgeWhenNoUpdateRuns()
    {
        var published = File.ReadAllText(Manifest);
        var good = new JavaScriptSerializer().Deserialize<Release>(published);
        // The cases are: no manifest, with no box expected; the user declines; the right hash with
        // a wrong size; the right size with a wrong hash; and version 1.0.0, which is not newer
        // than the launcher's own.
        var cases = new[] { Tuple.Create(None, (Release)null), Tuple.Create(No, good), Tuple.Create(Yes, Sign(sha256: good.sha256, size: good.size + 1)),
            Tuple.Create(Yes, Sign(size: good.size)), Tuple.Create(None, Sign(version: "1.0.0", sha256: good.sha256, size: good.size)) };
        try
        {
            foreach (var c in cases)
            {
                File.Delete(Manifest);
                if (c.Item2 != null) File.WriteAllText(Manifest, new JavaScriptSerializer().Serialize(c.Item2));
                var dir = DataHome(true);
                if (c.Item1 != None) Answer(c.Item1);
                Run(0);
                // The test expects Edge's folder to hold the arguments that Edge was started with.
                Assert.Equal("--app=https://game.example/game.html --no-first-run", WaitFor(Path.Combine(dir, "args.txt")));
                // CreateDirectory also returns an existing folder, so this check works whether or
                // not the launcher created it, and no downloaded file may remain.
                Assert.Empty(Directory.CreateDirectory(Path.Combine(Home, "Elderen Online/updates")).GetFiles());
            }
        }
        finally { File.WriteAllText(Manifest, published); }
    }

    [Fact]
    public void StartWithoutBrowserShowsMessage()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        DataHome(false);
        // With PATH empty and no Edge copy, no browser can be found, and the launcher is expected
        // to show two boxes and exit with 1.
        Environment.SetEnvironmentVariable("PATH", "");
        Answer(No, OK);
        try { Run(1); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
