/*
 * Calls CdnSync.Sync in-process against a TestCdn and checks both the returned CdnResult counters
 * and what lies on disk afterwards: the final files and the partial downloads under log/cdn-parts.
 * The cases cover resuming a part, a hash mismatch, a repair run that moves the running program
 * aside, cancellation through a WaitHandle, and a file whose final path cannot be taken. The
 * helper fixes the CDN URL and target folder and passes on only the first progress value.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

public class SyncTests
{
    static CdnResult Sync(TestCdn cdn, string dir, CdnOptions o, WaitHandle cancel = null, Action<int> progress = null)
    {
        return CdnSync.Sync(cdn.Url, dir, (p, t) => { if (progress != null) progress(p); }, cancel, o);
    }

    [Fact]
    public void APartLeftBehindIsResumed()
    {
        using (var cdn = new TestCdn())
        {
            var dir = TestCdn.Temp();
            Directory.CreateDirectory(Path.Combine(dir, "log", "cdn-parts"));
            // A part holding the first 1,000,000 of big.bin's 6,000,000 bytes is left where an
            // interrupted run would leave it.
            using (var part = File.Create(Path.Combine(dir, "log", "cdn-parts", "big.bin"))) { part.Write(cdn.Big, 0, 1000000); }
            var r = Sync(cdn, dir, new CdnOptions());
            Assert.True(r.Ok, r.Error);
            Assert.Equal(3, r.Downloaded);
            // Only the rest of big.bin is fetched: 300,000 + (6,000,000 − 1,000,000) + 8 =
            // 5,300,008 bytes, while the resumed file still counts among the three downloads.
            Assert.Equal(cdn.A.Length + cdn.Big.Length - 1000000 + "launcher".Length, r.BytesDownloaded);
            Assert.Equal(cdn.Big, File.ReadAllBytes(Path.Combine(dir, "big.bin")));
        }
    }

    [Fact]
    public void AFileThatDoesNotMatchItsHashFails()
    {
        using (var cdn = new TestCdn())
        {
            // The CDN's manifest was made at its start, so these bytes no longer fit it.
            File.WriteAllBytes(Path.Combine(cdn.Files, "data", "a.dat"), new byte[cdn.A.Length]);
            var dir = TestCdn.Temp();
            // RetryBaseMs = 1 keeps the retries of the bad file from slowing the test.
            var r = Sync(cdn, dir, new CdnOptions { RetryBaseMs = 1 });
            Assert.False(r.Ok);
            Assert.Equal(1, r.Failed);
            Assert.Equal(new[] { "data/a.dat" }, r.FailedFiles);
            Assert.Contains("data/a.dat", r.Error);
            // The mismatching file is not put in place, yet the other files still are.
            Assert.False(File.Exists(Path.Combine(dir, "data", "a.dat")));
            Assert.True(File.Exists(Path.Combine(dir, "big.bin")));
        }
    }

    [Fact]
    public void RepairReplacesAChangedFileThatAPlainRunLeaves()
    {
        using (var cdn = new TestCdn())
        {
            var dir = TestCdn.Temp();
            Assert.True(Sync(cdn, dir, new CdnOptions()).Ok);
            var launcher = Path.Combine(dir, "Launcher.exe");
            File.WriteAllText(launcher, "changed!");
            // A run without Repair finds nothing to download, although Launcher.exe no longer
            // holds what the manifest lists.
            Assert.Equal(0, Sync(cdn, dir, new CdnOptions()).ToDownload);
            Assert.Equal("changed!", File.ReadAllText(launcher));
            // The launcher stands for the running program here, which is moved aside, not deleted.
            var r = Sync(cdn, dir, new CdnOptions { Repair = true, SelfPath = launcher });
            Assert.True(r.Ok, r.Error);
            Assert.Equal(1, r.ToDownload);
            Assert.True(r.ReplacedSelf);
            Assert.Equal("launcher", File.ReadAllText(launcher));
            Assert.Equal("changed!", File.ReadAllText(launcher + ".old"));
        }
    }

    [Fact]
    public void CancelStopsAndKeepsTheParts()
    {
        using (var cdn = new TestCdn())
        using (var cancel = new ManualResetEvent(false))
        {
            var dir = TestCdn.Temp();
            // With one download at a time, the cancel event is set from the progress callback once
            // it reports 30 or more, so the run stops partway through.
            var r = Sync(cdn, dir, new CdnOptions { Parallel = 1 }, cancel, p => { if (p >= 30) { cancel.Set(); } });
            Assert.True(r.Cancelled);
            Assert.False(r.Ok);
            var part = new FileInfo(Path.Combine(dir, "log", "cdn-parts", "big.bin"));
            Assert.True(part.Exists && part.Length > 0 && part.Length < cdn.Big.Length);
            Assert.False(File.Exists(Path.Combine(dir, "big.bin")));
        }
    }

    [Fact]
    public void AFileThatStaysInUseIsCountedAndNotOk()
    {
        using (var cdn = new TestCdn())
        {
            var dir = TestCdn.Temp();
            // Mono keeps no file locks, but a folder in the file's place makes the move fail the same way.
            Directory.CreateDirectory(Path.Combine(dir, "big.bin", "x"));
            // One retry with a 1 ms wait keeps the in-use handling short.
            var r = Sync(cdn, dir, new CdnOptions { InUseRetries = 1, InUseWaitMs = 1 });
            Assert.False(r.Ok);
            Assert.Equal(1, r.InUse);
            // The other two files still arrive, and big.bin's part stays under log/cdn-parts.
            Assert.Equal(2, r.Downloaded);
            Assert.Contains("in use", r.Error);
            Assert.True(File.Exists(Path.Combine(dir, "log", "cdn-parts", "big.bin")));
        }
    }
}
