/*
 * Reads a JSON manifest from a CDN base address, compares each listed file in the install folder
 * by size, and also by SHA-256 when Repair is set, then downloads the mismatches on a small pool
 * of worker threads. Each download goes into a matching path under log\cdn-parts and resumes with
 * an HTTP range request from the part's current length. Only a part with the listed size and hash
 * is moved over its target. Workers share one CdnResult and one progress callback, both updated
 * under a single lock object. One WaitHandle stops the manifest read, the downloads, the retry
 * waits and the worker loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Brings an install folder up to the CDN's manifest: checks what is there, downloads the rest
/// through log\cdn-parts (so a stopped download resumes), and moves each checked file into place.
/// </summary>
static class CdnSync
{
    /// <summary>
    /// Counts retries after the first try: attempt runs from 0 to 3, so a file is downloaded up to
    /// four times before it is counted as failed.
    /// </summary>
    const int Retries = 3;

    /// <summary>Why this CDN address cannot be used, else null</summary>
    public static string UrlProblem(string url)
    {
        Uri u;
        if (string.IsNullOrWhiteSpace(url)) { return "No CDN address was given (/cdn https://...)."; }
        // TryCreate with UriKind.Absolute rejects relative input such as "cdn/x". An absolute ftp
        // or file address passes that test and is refused by the scheme check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
        {
            return "The CDN address \"" + url + "\" is not an http or https address.";
        }
        return null;
    }

    /// <summary>
    /// Divides by 1048576 (1024*1024) and keeps one decimal, so 1572864 bytes shows as "1.5 MB".
    /// The decimal separator follows the current culture.
    /// </summary>
    public static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0") + " MB"; }

    static string FileUrl(string cdn, string path) { return (cdn.EndsWith("/") ? cdn : cdn + "/") + path; }

    /// <summary>Where a manifest file lives below folder, its '/' turned into Windows separators</summary>
    static string Local(string folder, CdnFile f) { return Path.Combine(folder, f.Path.Replace('/', '\\')); }

    /// <summary>
    /// WaitOne(0) polls without blocking. It is true once the handle is signalled and never true
    /// for a null handle, so callers may pass no cancel at all.
    /// </summary>
    static bool Stopped(WaitHandle cancel) { return cancel != null && cancel.WaitOne(0); }

    /// <summary>Aborts the request when cancel is set; the caller unregisters it when done</summary>
    static RegisteredWaitHandle AbortOn(WaitHandle cancel, WebRequest req)
    {
        // The wait fires at most once (executeOnlyOnce true) and has no timeout (-1). Abort makes
        // a blocked GetResponse or Read throw, and the callers then check Stopped to tell a stop
        // from a failure. For no handle it returns null, which callers check before Unregister.
        return cancel == null ? null : ThreadPool.RegisterWaitForSingleObject(cancel, delegate { req.Abort(); }, null, -1, true);
    }

    public static CdnManifest FetchManifest(string cdn, CdnOptions options, WaitHandle cancel)
    {
        // The manifest is always fetched as manifest.json at the CDN base, beside the files it
        // lists.
        var req = WebRequest.Create(FileUrl(cdn, "manifest.json"));
        // Registered before GetResponse, so a cancel during the connect or the read aborts the
        // request. The finally unregisters it whether the fetch succeeded or threw.
        var w = AbortOn(cancel, req);
        try
        {
            using (var resp = req.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream()))
            {
                // MaxJsonLength is raised to int.MaxValue so that a long file list is not refused
                // by the serializer's much smaller default limit. Fields the JSON leaves out keep
                // the defaults set in CdnManifest.
                var m = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<CdnManifest>(rd.ReadToEnd());
                if (options.Log != null) { options.Log("manifest " + m.Version + ": " + m.Files.Count + " files, " + Mb(m.TotalBytes)); }
                return m;
            }
        }
        finally { if (w != null) { w.Unregister(null); } }
    }

    /// <summary>True when the file's SHA-256 is the manifest's; a file listed without a hash passes</summary>
    static bool HashOk(string path, string hash)
    {
        // An empty or missing hash skips reading the file, so such files are judged by size alone,
        // even in repair mode.
        if (string.IsNullOrEmpty(hash)) { return true; }
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(path))
        {
            // BitConverter produces uppercase "AB-CD-..." text. Removing the dashes and comparing
            // without case accepts a manifest hash written in either case.
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").Equals(hash, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns a CdnResult rather than throwing when the manifest cannot be read, and otherwise
    /// blocks until every worker has joined. options must not be null. progress is called on the
    /// calling thread and on worker threads.
    /// </summary>
    public static CdnResult Sync(string cdn, string dir, Action<int, string> progress, WaitHandle cancel, CdnOptions options)
    {
        var r = new CdnResult();
        // A no-op logger lets the rest of the method call log without null checks.
        Action<string> log = options.Log ?? delegate { };
        CdnManifest m;
        try { m = FetchManifest(cdn, options, cancel); }
        catch (Exception e)
        {
            // An abort surfaces here as an exception, so any manifest failure counts as "Stopped"
            // when the cancel handle is already set.
            r.Cancelled = Stopped(cancel);
            r.Error = r.Cancelled ? "Stopped" : "The game's file list could not be read (" + e.Message + ")";
            log("sync: " + r.Error);
            return r;
        }
        r.Version = m.Version;
        r.Launcher = m.Launcher;
        // Parts mirror manifest paths, so "data/a.pak" resumes from dir\log\cdn-parts\data\a.pak.
        var parts = Path.Combine(dir, "log\\cdn-parts");
        var todo = new List<CdnFile>();
        long total = 0, done = 0;
        foreach (var f in m.Files)
        {
            r.Checked++;
            var fi = new FileInfo(Local(dir, f));
            // Skipped only when the file exists with the listed size and, in repair mode only, a
            // matching hash. Without Repair, a same-size file with other contents is kept.
            if (fi.Exists && fi.Length == f.Size && (!options.Repair || HashOk(fi.FullName, f.Hash))) { continue; }
            todo.Add(f);
            total += f.Size;
            // What an earlier run left in a part counts as arrived already.
            var part = new FileInfo(Local(parts, f));
            // Min keeps an oversized part from counting beyond its file. Example: a 120-byte part
            // of a 100-byte file adds 100.
            if (part.Exists) { done += Math.Min(part.Length, f.Size); }
        }
        r.ToDownload = todo.Count;
        // total - done is what remains. Example: 500 MB to fetch with 200 MB already in parts logs
        // "300.0 MB".
        log(r.Checked + " files checked, " + todo.Count + " to download (" + Mb(total - done) + ")");
        int next = -1, last = -1;
        object gate = new object();
        // Every worker calls this per buffer, and with a negative count when a part is thrown
        // away. The lock keeps done, BytesDownloaded and last consistent and serializes the
        // progress calls.
        Action<long> arrived = delegate(long n)
        {
            lock (gate)
            {
                // A part that starts over takes its bytes back from the progress.
                done += n;
                // Only positive counts are added, so BytesDownloaded totals the bytes received in
                // this run, including bytes later discarded.
                if (n > 0) { r.BytesDownloaded += n; }
                int pct = total == 0 ? 100 : (int)Math.Min(100, done * 100 / total);
                if (pct == last) { return; }
                last = pct;
                // Min(done, total) keeps the shown amount from passing the total.
                progress(pct, "Downloading " + Mb(Math.Min(done, total)) + " of " + Mb(total) + " (" + todo.Count + " files)");
            }
        };
        // last starts at -1, so this always reports the starting percentage, resumed parts
        // included, before any worker runs.
        arrived(0);
        // The default of two connections a server would leave the other workers waiting.
        ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, options.Parallel);
        var workers = new List<Thread>();
        for (int t = 0; t < Math.Min(Math.Max(1, options.Parallel), todo.Count); t++)
        {
            var th = new Thread(delegate()
            {
                int i;
                // Each thread claims the next index atomically, so no file is fetched by two
                // threads. After a cancel, no new files are claimed.
                while ((i = Interlocked.Increment(ref next)) < todo.Count && !Stopped(cancel))
                {
                    Fetch(cdn, dir, parts, todo[i], options, cancel, arrived, r, gate, log);
                }
            }) { IsBackground = true, Name = "cdn " + t };
            // Background threads do not keep the process alive if it exits while they run.
            workers.Add(th);
            th.Start();
        }
        // Blocks the caller until every worker has finished or stopped.
        foreach (var th in workers) { th.Join(); }
        r.Cancelled = Stopped(cancel);
        // Files left unclaimed after a cancel are not counted as failed; Ok stays false because
        // Cancelled is set.
        r.Ok = !r.Cancelled && r.Failed == 0 && r.InUse == 0;
        // Cancel wins over failures, and failures win over files in use. Only the first three
        // failed paths go into the message, while FailedFiles keeps all of them.
        if (r.Cancelled) { r.Error = "Stopped"; }
        else if (r.Failed > 0) { r.Error = r.Failed + " file(s) could not be downloaded: " + string.Join(", ", r.FailedFiles.GetRange(0, Math.Min(3, r.FailedFiles.Count))); }
        else if (r.InUse > 0) { r.Error = r.InUse + " file(s) are in use by another program; close the game and try again"; }
        log("sync " + (r.Ok ? "done" : "not done: " + r.Error) + "; " + r.Downloaded + " of " + r.ToDownload + " downloaded, " + r.BytesDownloaded + " bytes");
        // The final 100% message is sent only on success; otherwise the last reported percentage
        // stays.
        if (r.Ok) { progress(100, "All " + r.Checked + " files are in place."); }
        return r;
    }

    /// <summary>One file: download into its part with retries, check it, move it into place</summary>
    static void Fetch(string cdn, string dir, string parts, CdnFile f, CdnOptions o, WaitHandle cancel, Action<long> arrived, CdnResult r, object gate, Action<string> log)
    {
        // The same part path serves every attempt, so a retry resumes from what the failed try
        // wrote.
        var part = Local(parts, f);
        for (int attempt = 0; ; attempt++)
        {
            string why;
            // Download returns null for a whole, checked part, or else a reason. Any exception,
            // including one raised by an abort, becomes the reason too.
            try { why = Download(FileUrl(cdn, f.Path), part, f, cancel, arrived); }
            catch (Exception e) { why = e.Message; }
            // Cancel is checked before the result, so a stopped file is neither counted as failed
            // nor moved, and its part stays for the next run.
            if (Stopped(cancel)) { return; }
            if (why == null) { break; }
            log(f.Path + ": " + why);
            // With Retries 3, attempts 0, 1, 2 and 3 each download; the fourth failure records the
            // file in Failed and FailedFiles.
            if (attempt >= Retries)
            {
                lock (gate) { r.Failed++; r.FailedFiles.Add(f.Path); }
                return;
            }
            // The wait doubles with each try, and a cancel cuts it short.
            if (Wait(cancel, o.RetryBaseMs << attempt)) { return; }
        }
        // The target's folder is created because a new file may sit in a subfolder that does not
        // exist yet.
        var target = Local(dir, f);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // Moving into place has its own retry count, InUseRetries, separate from the download
        // retries.
        for (int i = 0; ; i++)
        {
            try
            {
                if (File.Exists(target))
                {
                    // A running program cannot be deleted, but it can be renamed.
                    if (o.SelfPath != null && string.Equals(Path.GetFullPath(o.SelfPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(target + ".old")) { File.Delete(target + ".old"); }
                        File.Move(target, target + ".old");
                        r.ReplacedSelf = true;
                    }
                    else { File.Delete(target); }
                }
                // Reached only after Download passed the size and hash checks, so only a checked
                // part is moved over the target.
                File.Move(part, target);
                break;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // With InUseRetries 3 and InUseWaitMs 3000, the move is tried four times over
                // about 9 s. After that the file counts as in use, and its part is kept.
                if (i >= o.InUseRetries)
                {
                    log(f.Path + ": in use (" + e.Message + ")");
                    lock (gate) { r.InUse++; }
                    return;
                }
                log(f.Path + ": in use, waiting");
                if (Wait(cancel, o.InUseWaitMs)) { return; }
            }
        }
        // Counted only once the file is in place.
        lock (gate) { r.Downloaded++; }
        log("got " + f.Path + " (" + f.Size + " bytes)");
    }

    /// <summary>Waits ms, or less when cancel is set; true when it was</summary>
    static bool Wait(WaitHandle cancel, int ms)
    {
        // Without a handle, the full wait always runs and it never reports a cancel.
        if (cancel == null) { Thread.Sleep(ms); return false; }
        return cancel.WaitOne(ms);
    }

    /// <summary>Fills the part from where it stopped; null when it is whole and its hash fits, else why not</summary>
    static string Download(string url, string part, CdnFile f, WaitHandle cancel, Action<long> arrived)
    {
        // Creates the folder for nested manifest paths before the part is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(part));
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part longer than the file cannot be resumed, so it is removed and the download
        // restarts from zero.
        if (have > f.Size) { File.Delete(part); have = 0; }
        // A part already at the listed size skips the request and goes straight to the checks, for
        // example one that finished just before a stop.
        if (have < f.Size)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // AddRange(have) asks for everything from byte have to the end. Example: a 1 MB part
            // sends "Range: bytes=1048576-".
            if (have > 0) { req.AddRange(have); }
            var w = AbortOn(cancel, req);
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // A server that ignores the range sends the whole file, so the part starts over.
                    if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) { arrived(-have); have = 0; }
                    using (var s = resp.GetResponseStream())
                    using (var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
                    {
                        var buf = new byte[65536];
                        int n;
                        // Reads 64 KB at a time and reports each chunk. A cancel ends the loop
                        // between chunks, and an abort from AbortOn ends a blocked Read with an
                        // exception.
                        while (!Stopped(cancel) && (n = s.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); arrived(n); }
                    }
                }
            }
            finally { if (w != null) { w.Unregister(null); } }
        }
        // The length is checked even after the stream ends, since the stream can end early. A
        // short part is kept so the next attempt resumes it.
        long len = new FileInfo(part).Length;
        if (len != f.Size) { return "got " + len + " bytes of " + f.Size; }
        // A whole part with the wrong hash is deleted and its bytes are taken back from progress,
        // so the retry downloads it from scratch.
        if (!HashOk(part, f.Hash))
        {
            File.Delete(part);
            arrived(-len);
            return "the file's contents do not match the manifest";
        }
        return null;
    }
}

/// <summary>
/// Filled from manifest.json. Version and Launcher keep "?" and "Launcher.exe" when the JSON omits
/// them, and Sync copies both into its result.
/// </summary>
public class CdnManifest
{
    public string Version = "?";
    public string Launcher = "Launcher.exe";
    public List<CdnFile> Files = new List<CdnFile>();

    /// <summary>
    /// Sums every listed size on each read. It is the size of the whole set, not what is left to
    /// download.
    /// </summary>
    public long TotalBytes
    {
        get
        {
            long t = 0;
            foreach (CdnFile f in Files) t += f.Size;
            return t;
        }
    }
}

/// <summary>
/// Path uses '/' separators and is relative to both the CDN base and the install folder. Size is in
/// bytes. Hash is hex SHA-256 and may be empty.
/// </summary>
public class CdnFile
{
    public string Path;
    public long Size;
    public string Hash;
}

/// <summary>
/// Counts and flags from one Sync run. Downloaded, Failed, FailedFiles, InUse and BytesDownloaded
/// are changed from worker threads under Sync's lock.
/// </summary>
public class CdnResult
{
    public bool Ok;
    public string Error;
    public bool Cancelled;
    public string Version = "?";
    public string Launcher = "Launcher.exe";
    public int Checked;
    public int ToDownload;
    public int Downloaded;
    public int Failed;
    public int InUse;
    public List<string> FailedFiles = new List<string>();
    public long BytesDownloaded;
    public bool ReplacedSelf;
}

public class CdnOptions
{
    /// <summary>
    /// These are defaults that callers override per run; Setup.Run sets Log and SelfPath.
    /// </summary>
    public int Parallel = 4;
    /// <summary>
    /// Base of the retry back-off, doubled after each failed attempt.
    /// </summary>
    public int RetryBaseMs = 1000;
    public bool Repair;
    /// <summary>
    /// InUseRetries and InUseWaitMs apply only to moving a finished part into place.
    /// </summary>
    public int InUseRetries = 3;
    public int InUseWaitMs = 3000;
    /// <summary>
    /// A manifest file at this path is renamed to .old instead of being deleted.
    /// </summary>
    public string SelfPath;
    public Action<string> Log;
}
