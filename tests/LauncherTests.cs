using System;
using System.IO;
using Elderen;
using Xunit;

public class LauncherTests
{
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
}
