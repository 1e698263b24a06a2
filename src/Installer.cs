/*
 * Installs the game for the current account, either without a window from command-line switches or
 * through SetupForm. Main reads the switches and rejects a bad CDN address. In silent mode it then
 * checks the folder with Setup.FolderProblem, calls Setup.Run and, only on success, Setup.Finish.
 * Run first creates the folder or tightens its access rules through MakeFolder, then hands the
 * download to CdnSync.Sync using Installer.Cdn, so Cdn must be final before Run. Finish writes the
 * settings files only when they are absent, makes shortcuts and starts the launcher, while the
 * static Log writes only once /log has set LogFile.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Ixnotro Torrivia Conquer's installer.
///
/// One file, run anywhere:
///   setup.exe                        opens a window that asks where to install
///   setup.exe /cdn https://... /dir C:\X /silent    installs without a window
///
/// It downloads the game's files from the CDN, writes the files the game
/// needs, makes shortcuts, and exits. It never elevates; the install folder
/// is somewhere an ordinary account can write.
/// </summary>
static class Installer
{
    /// <summary>
    /// The address used when no /cdn switch is given; Cdn starts as this value.
    /// </summary>
    public const string DefaultCdn = "https://cdn.game-files.example/";
    /// <summary>
    /// Both host and IP are written into launcher.ini by Finish, where the file tells the launcher
    /// to try the host first and fall back to the IP.
    /// </summary>
    public const string ServerHost = "login.game-files.example";
    public const string ServerIP = "203.0.113.25";
    /// <summary>
    /// Path under HKEY_CURRENT_USER whose InstallDir value DefaultFolder reads to reuse the last
    /// install location.
    /// </summary>
    public const string RegKey = @"Software\TorriviaConquer";

    /// <summary>Plain-text log, set by /log; null means nothing is logged</summary>
    public static string LogFile;

    /// <summary>
    /// Appends one line stamped with hours, minutes, seconds and milliseconds; any failure to write
    /// is swallowed, so logging never stops an install.
    /// </summary>
    public static void Log(string s)
    {
        if (LogFile == null) { return; }
        try
        {
            // The lock keeps callers on different threads from interleaving their appends to the
            // same file.
            lock (typeof(Installer)) { File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\r\n"); }
        }
        catch { }
    }

    /// <summary>
    /// Read by Setup.Run and written into launcher.ini by Finish, so any /cdn value must be in
    /// place before either runs.
    /// </summary>
    public static string Cdn = DefaultCdn;   // what to install; from /cdn

    /// <summary>
    /// Windows Forms and the late-bound WScript.Shell object used for shortcuts need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        string dir = null;
        bool silent = false, noShortcut = false, noStart = false;
        // Switches are matched case-insensitively and unknown arguments are skipped. A switch that
        // needs a value is ignored when it is the last argument, so a trailing "/dir" alone leaves
        // dir null.
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i].ToLowerInvariant();
            if (a == "/cdn" && i + 1 < args.Length) { Cdn = args[++i]; }
            else if (a == "/dir" && i + 1 < args.Length) { dir = args[++i]; }
            else if (a == "/log" && i + 1 < args.Length) { LogFile = Path.GetFullPath(args[++i]); }
            else if (a == "/silent") { silent = true; }
            else if (a == "/noshortcut") { noShortcut = true; }
            else if (a == "/nostart") { noStart = true; }
        }
        // Without /dir the last install folder or the computed default is used.
        if (dir == null) { dir = DefaultFolder(); }
        // A non-null result is the message to report; a bad address ends the run with exit code 3
        // before any folder is touched.
        var bad = CdnSync.UrlProblem(Cdn);
        if (bad != null)
        {
            Log("cdn: " + bad);
            Console.Error.WriteLine(bad);
            if (!silent) { MessageBox.Show(bad, "Torrivia Conquer Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            return 3;
        }
        // Silent exit codes are 2 for an unusable folder, 1 for a failed sync and 0 for success.
        // FolderWarning is not consulted on this path.
        if (silent)
        {
            var problem = Setup.FolderProblem(dir);
            if (problem != null)
            {
                Log("folder: " + problem);
                Console.Error.WriteLine(problem);
                return 2;
            }
            // Progress and messages go only to the log, and no cancel handle is passed.
            var r = Setup.Run(dir, (p, t) => Log("progress " + p + "%: " + t), null, s => Log(s));
            if (!r.Ok)
            {
                Log("failed: " + r.Error);
                Console.Error.WriteLine(r.Error);
                return 1;
            }
            // Finish is reached only after a successful sync, since it may need r.Launcher when
            // Ixnotro.exe is absent.
            Setup.Finish(dir, r, noShortcut, noStart, s => Log(s));
            return 0;
        }
        // In window mode Main returns 0 whatever happens in the form, so the exit code carries no
        // result.
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(dir, noShortcut, noStart));
        return 0;
    }

    /// <summary>Where the game was installed last time, if anywhere, else a root folder</summary>
    public static string DefaultFolder()
    {
        // Any registry failure is ignored and falls through to the computed default.
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
            {
                var p = k == null ? null : k.GetValue("InstallDir") as string;
                if (!string.IsNullOrEmpty(p)) { return p; }
            }
        }
        catch { }
        // The fallback is TorriviaConquer at the root of the Windows drive, so C:\Windows gives
        // C:\TorriviaConquer; if the Windows folder cannot be found, C:\ is assumed.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var root = windows == "" ? null : Path.GetPathRoot(windows);
        if (string.IsNullOrEmpty(root)) { root = "C:\\"; }
        return Path.Combine(root, "TorriviaConquer");
    }
}

/// <summary>
/// Folder checks, folder access rules and the two install stages, Run then Finish.
/// </summary>
static class Setup
{
    /// <summary>Why this folder cannot be used, else null</summary>
    public static string FolderProblem(string dir)
    {
        string full;
        // The path is normalised to end in exactly one backslash, so the prefix checks below
        // cannot match C:\Windows2 against C:\Windows. An invalid path becomes a message instead
        // of an exception.
        try { full = Path.GetFullPath(dir).TrimEnd('\\') + "\\"; }
        catch { return "That is not a folder path."; }
        // A drive root normalises to three characters, such as "C:\", so anything shorter than
        // four is refused.
        if (full.Length < 4) { return "Pick a folder, not a whole drive (for example C:\\TorriviaConquer)."; }
        // Both sides carry a trailing backslash, so the listed folder itself and anything below it
        // are refused.
        foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            var p = Environment.GetFolderPath(sf);
            if (p != "" && full.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return "The game cannot live in " + p + " (it writes into its own folder). Pick a folder like C:\\TorriviaConquer.";
            }
        }
        // The environment variables catch Program Files locations the special-folder lookups may
        // not report, such as the 64-bit one seen from a 32-bit process.
        foreach (var p in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramW6432") })
        {
            if (!string.IsNullOrEmpty(p) && full.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return "The game cannot live in " + p + " (it writes into its own folder). Pick a folder like C:\\TorriviaConquer.";
            }
        }
        return null;
    }

    /// <summary>Why this folder is a poor choice though it can be used, else null</summary>
    public static string FolderWarning(string dir)
    {
        // Checks run in order and only the first warning is returned: a space in the path, then a
        // location under OneDrive, Desktop or Documents, then foreign ownership combined with
        // rights that let others write.
        var full = Path.GetFullPath(dir);
        if (full.IndexOf(' ') >= 0)
        {
            return "The folder has a space in its path. Old game programs sometimes trip on that; a folder like C:\\TorriviaConquer is safer.";
        }
        foreach (var p in new[] { Environment.GetEnvironmentVariable("OneDrive"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
        {
            if (!string.IsNullOrEmpty(p) && full.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return "This folder is inside " + p + ". OneDrive syncing or Windows' folder protection can break the game there; C:\\TorriviaConquer is safer.";
            }
        }
        try
        {
            // Warns only when the folder exists, another account can write, and the owner is not
            // the current user; any failure while reading rights gives no warning.
            if (Directory.Exists(full) && OthersCanWrite(full)
                && !System.Security.Principal.WindowsIdentity.GetCurrent().User.Equals(Directory.GetAccessControl(full).GetOwner(typeof(System.Security.Principal.SecurityIdentifier))))
            {
                return "This folder belongs to another account, and other accounts on this PC can change its files, so someone could swap a game file. A new folder of your own is safer.";
            }
        }
        catch { }
        return null;
    }

    /// <summary>How much still has to be fetched (what is not already in place)</summary>
    public static long StillNeeded(CdnManifest m, string dir)
    {
        // A file counts as present when it exists at the manifest's size, and content is not
        // compared. With files of 10 and 20 bytes where the first is already 10 bytes on disk, the
        // result is 20.
        long need = 0;
        foreach (var f in m.Files)
        {
            try
            {
                // Manifest paths use forward slashes and are turned into Windows separators before
                // being joined to dir.
                var fi = new FileInfo(Path.Combine(dir, f.Path.Replace('/', '\\')));
                if (fi.Exists && fi.Length == f.Size) { continue; }
            }
            catch { }
            need += f.Size;
        }
        return need;
    }

    /// <summary>The drive's free space, or -1 if it cannot be seen</summary>
    public static long FreeBytes(string dir)
    {
        // Measured on the drive of the absolute path, so a relative dir is resolved against the
        // current directory.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
        catch { return -1; }
    }

    /// <summary>
    /// These well-known SIDs are granted full rights in GameFolderRights and treated as expected
    /// writers by OthersCanWrite.
    /// </summary>
    static readonly System.Security.Principal.SecurityIdentifier Admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
    static readonly System.Security.Principal.SecurityIdentifier SystemSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
    static readonly System.Security.Principal.SecurityIdentifier UsersSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// Rights for the install folder: only the install user, the
    /// administrators and SYSTEM can write in it; everyone else can, at
    /// most, look.
    /// </summary>
    static System.Security.AccessControl.DirectorySecurity GameFolderRights()
    {
        var ds = new System.Security.AccessControl.DirectorySecurity();
        ds.SetAccessRuleProtection(true, false);   // own this folder's rules, drop inheritance
        // Container and object inheritance make each rule apply to the subfolders and files
        // created inside.
        var flags = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
        foreach (var who in new[] { System.Security.Principal.WindowsIdentity.GetCurrent().User, Admins, SystemSid })
        {
            ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(who, System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        }
        // Built-in Users get read and execute only, so other accounts can run the game but not
        // change it.
        ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(UsersSid, System.Security.AccessControl.FileSystemRights.ReadAndExecute, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        return ds;
    }

    /// <summary>
    /// A new folder is created with the locked rules. An existing one is relocked only if the
    /// current user owns it and it looks like an earlier install or is empty; otherwise it is left
    /// as it is, with a log line when others can write. Errors are logged, not thrown.
    /// </summary>
    public static void MakeFolder(string dir, Action<string> log)
    {
        try
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir, GameFolderRights());
                log("folder made; only you and administrators can change it");
            }
            else
            {
                var ds = Directory.GetAccessControl(dir);
                if (ds.AreAccessRulesProtected) { return; }     // already locked down
                bool mine = System.Security.Principal.WindowsIdentity.GetCurrent().User.Equals(ds.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)));
                // Fresh means Conquer.exe or log\cdn-parts is already there, or the folder is
                // empty, so a folder holding unrelated files keeps its rights.
                bool fresh = File.Exists(Path.Combine(dir, "Conquer.exe")) || Directory.Exists(Path.Combine(dir, "log\\cdn-parts")) || Directory.GetFileSystemEntries(dir).Length == 0;
                if (mine && fresh)
                {
                    Directory.SetAccessControl(dir, GameFolderRights());
                    log("folder rights tightened; only you and administrators can change it");
                }
                else if (OthersCanWrite(dir))
                {
                    log("folder rights: other accounts on this PC can change this folder (not ours to change)");
                }
            }
        }
        catch (Exception e)
        {
            log("folder rights: " + e.Message);
        }
        // Reached unless the folder's rules were already protected, so a caught error still leaves
        // a folder in place for the sync.
        Directory.CreateDirectory(dir);
    }

    /// <summary>True if some account other than the current one can write files there</summary>
    public static bool OthersCanWrite(string dir)
    {
        // Explicit and inherited rules are both read. A rule counts when it allows any write-like
        // right to an account other than the current user, Administrators, SYSTEM, CREATOR OWNER
        // or the service skipped below. Any failure reading the rules gives false.
        try
        {
            var me = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in Directory.GetAccessControl(dir).GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
            {
                if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow) { continue; }
                if ((rule.FileSystemRights & (System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ChangePermissions | System.Security.AccessControl.FileSystemRights.TakeOwnership)) == 0) { continue; }
                // Rules whose identity is not a SecurityIdentifier are skipped.
                var sid = rule.IdentityReference as System.Security.Principal.SecurityIdentifier;
                if (sid == null || sid.Equals(me) || sid.Equals(Admins) || sid.Equals(SystemSid) || sid.IsWellKnown(System.Security.Principal.WellKnownSidType.CreatorOwnerSid)) { continue; }
                if (sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") { continue; }   // TrustedInstaller
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The folder is prepared before the full path is logged and the sync starts; the installer's
    /// own path goes to the sync as SelfPath.
    /// </summary>
    public static CdnResult Run(string dir, Action<int, string> progress, System.Threading.WaitHandle cancel, Action<string> log)
    {
        MakeFolder(dir, log);
        log("install into " + Path.GetFullPath(dir) + " from " + Installer.Cdn);
        return CdnSync.Sync(Installer.Cdn, dir, progress, cancel, new CdnOptions { Log = log, SelfPath = Application.ExecutablePath });
    }

    /// <summary>launcher.ini, GameSetUp.ini (if the game is new), shortcuts, and the start</summary>
    public static string Finish(string dir, CdnResult r, bool noShortcut, bool noStart, Action<string> log)
    {
        // Existing settings files are never overwritten, so running setup again keeps the user's
        // edits.
        var ini = Path.Combine(dir, "launcher.ini");
        if (!File.Exists(ini))
        {
            File.WriteAllText(ini, "; The launcher's settings. Normally you change nothing here.\r\n"
                + "[Server]\r\n; Host is tried first; if it does not answer, IP is used.\r\n"
                + "Host=" + Installer.ServerHost + "\r\nIP=" + Installer.ServerIP + "\r\nLoginPort=9958\r\nGamePort=5816\r\n\r\n"
                + "[Game]\r\nFolder=.\r\nExe=Conquer.exe\r\nArgs=blacknull\r\n\r\n"
                + "[Screen]\r\n; Your screen's own size and refresh rate. Change only if the picture looks wrong.\r\nWidth=auto\r\nHeight=auto\r\nMaxFps=auto\r\nVSync=auto\r\n\r\n"
                + "[Update]\r\n; Where the game's files come from (the CDN).\r\nCdnUrl=" + Installer.Cdn + "\r\n");
            log("wrote launcher.ini");
        }
        // Written only when absent, after its ini directory is created.
        var gameSetUp = Path.Combine(dir, @"ini\GameSetUp.ini");
        if (!File.Exists(gameSetUp))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(gameSetUp));
            File.WriteAllText(gameSetUp, "[ScreenMode]\r\nScreenModeRecord=2\r\n[Group]\r\nGroupRecord=0\r\n[Server]\r\nServerRecord=0\r\n[Interface]\r\nInterfaceRecord=0\r\n");
            log("wrote ini\\GameSetUp.ini");
        }
        // Ixnotro.exe in the folder wins; otherwise the launcher path the sync reported is used,
        // with its forward slashes turned into Windows separators.
        var exe = Path.Combine(dir, "Ixnotro.exe");
        if (!File.Exists(exe)) { exe = Path.Combine(dir, r.Launcher.Replace('/', '\\')); }
        // Shortcut failures are logged and do not prevent the start. log\shortcut.done is written
        // only if neither shortcut call throws.
        if (!noShortcut)
        {
            try
            {
                var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var prog = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                log("shortcut: " + Shortcut(desk, dir, exe));
                log("shortcut: " + Shortcut(prog, dir, exe));
                Directory.CreateDirectory(Path.Combine(dir, "log"));
                File.WriteAllText(Path.Combine(dir, @"log\shortcut.done"), DateTime.Now.ToString("s"));
            }
            catch (Exception e) { log("shortcut: " + e.Message); }
        }
        // The launcher starts only if the chosen exe exists, directly rather than through the
        // shell, with the install folder as its working directory; the exe path is returned either
        // way.
        if (!noStart && File.Exists(exe))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false }); log("started " + exe); }
            catch (Exception e) { log("start: " + e.Message); }
        }
        return exe;
    }

    /// <summary>
    /// Writes Ixnotro.lnk into where through late-bound calls on the WScript.Shell COM object, and
    /// returns the link path, or a note when that object's type is unavailable.
    /// </summary>
    static string Shortcut(string where, string dir, string target)
    {
        Directory.CreateDirectory(where);
        var t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) { return "WScript.Shell missing"; }
        var sh = Activator.CreateInstance(t);
        var link = Path.Combine(where, "Ixnotro.lnk");
        var shortcut = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { link });
        var lt = shortcut.GetType();
        var ico = Path.Combine(dir, "conquer.ico");
        lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { target });
        // Trailing backslashes are trimmed from the working directory.
        lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { dir.TrimEnd('\\') });
        lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { "Torrivia Conquer" });
        // The icon is set only when conquer.ico is in the install folder; ",0" selects the first
        // icon in that file.
        if (File.Exists(ico)) { lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { ico + ",0" }); }
        lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
        return link;
    }
}
