/*
 * Two tests start the setup program as a separate Mono process with command-line switches and
 * judge it by its exit code and by the files, settings and log it leaves. The third calls
 * Setup.Finish directly on a prepared folder. TestCdn supplies the served files and the expected
 * bytes.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallTests
{
    /// <summary>Runs setup.exe as its users run it here: under Mono, MONO_IOMAP=all from the environment</summary>
    static int RunSetup(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + typeof(SetupForm).Assembly.Location + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            // Stderr is drained before waiting, so a child that fills the redirected pipe cannot
            // block while this side waits for it to exit.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void SilentInstallFetchesEveryFileAndWritesTheSettings()
    {
        using (var cdn = new TestCdn())
        {
            var dir = TestCdn.Temp();
            var log = dir + ".log";
            Assert.Equal(0, RunSetup("/silent", "/cdn", cdn.Url, "/dir", dir, "/log", log, "/nostart", "/noshortcut"));
            Assert.Equal(cdn.A, File.ReadAllBytes(Path.Combine(dir, "data", "a.dat")));
            Assert.Equal(cdn.Big, File.ReadAllBytes(Path.Combine(dir, "big.bin")));
            Assert.Contains("CdnUrl=" + cdn.Url, File.ReadAllText(Path.Combine(dir, "launcher.ini")));
            Assert.True(File.Exists(Path.Combine(dir, "ini", "GameSetUp.ini")));
            Assert.False(File.Exists(Path.Combine(dir, "log", "shortcut.done")));
            Assert.Contains("sync done", File.ReadAllText(log));
        }
    }

    [Fact]
    public void BadArgumentsGiveTheirExitCodes()
    {
        var dir = TestCdn.Temp();
        // An ftp CDN address gives exit code 3, and no install folder is created.
        Assert.Equal(3, RunSetup("/silent", "/cdn", "ftp://cdn.example/", "/dir", dir));
        Assert.False(Directory.Exists(dir));
        // The root folder as target gives exit code 2.
        Assert.Equal(2, RunSetup("/silent", "/cdn", "http://127.0.0.1:1/", "/dir", "/"));
    }

    [Fact]
    public void FinishKeepsTheUsersSettingsAndPrefersIxnotro()
    {
        var dir = TestCdn.Temp();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "launcher.ini"), "mine");
        var r = new CdnResult { Launcher = "bin/Game.exe" };
        // The manifest's launcher path, written with '/', comes back joined under the folder with
        // a backslash, and the existing launcher.ini keeps the user's text.
        Assert.Equal(Path.Combine(dir, "bin\\Game.exe"), Setup.Finish(dir, r, true, true, s => { }));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "launcher.ini")));
        // Once Ixnotro.exe exists in the folder, Finish returns it instead of the manifest's
        // launcher.
        File.WriteAllText(Path.Combine(dir, "Ixnotro.exe"), "");
        Assert.Equal(Path.Combine(dir, "Ixnotro.exe"), Setup.Finish(dir, r, true, true, s => { }));
    }
}
