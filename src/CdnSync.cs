using System;
using System.Collections.Generic;

public class CdnManifest
{
    public string Version = "?";
    public string Launcher = "Launcher.exe";
    public List<CdnFile> Files = new List<CdnFile>();

    /// <summary>
    /// This is recomputed on every read by summing each file's Size, and it is 0 when Files is
    /// empty.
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

public class CdnFile
{
    /// <summary>
    /// This is the file's place in the manifest, with Size in bytes.
    /// </summary>
    public string Path;
    public long Size;
    public string Hash;
}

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
    /// These are defaults that callers override per run; only Log is set in this form.
    /// </summary>
    public int Parallel = 4;
    public int RetryBaseMs = 1000;
    public bool Repair;
    public int InUseRetries = 3;
    public int InUseWaitMs = 3000;
    public string SelfPath;
    public Action<string> Log;
}
