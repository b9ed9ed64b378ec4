using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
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
}
