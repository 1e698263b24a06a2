/*
 * A fixed-size install window: the user picks a folder, sees the total size, what is still to
 * download and the free space, then presses Install. Once the window shows, the manifest is
 * fetched on a background thread; the install then runs Setup.Run on another thread. Both threads
 * send results back with BeginInvoke. One ManualResetEvent goes to both, and closing during an
 * install asks first, then sets it and waits for the worker. After success Setup.Finish runs, and
 * a timer closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

class SetupForm : Form
{
    static readonly Color Bg = Color.FromArgb(18, 15, 11);
    static readonly Color Panel2 = Color.FromArgb(32, 27, 20);
    static readonly Color Gold = Color.FromArgb(212, 169, 74);
    static readonly Color GoldDark = Color.FromArgb(140, 104, 38);
    static readonly Color Text1 = Color.FromArgb(236, 226, 205);
    static readonly Color Text2 = Color.FromArgb(160, 148, 126);

    TextBox folder;
    Button browse, go;
    Label info, status;
    GoldBar bar;
    /// <summary>
    /// Set only when the user agrees to stop on close, and never reset. It also aborts the initial
    /// manifest fetch.
    /// </summary>
    ManualResetEvent cancel = new ManualResetEvent(false);
    Thread work;
    CdnManifest manifest;
    /// <summary>
    /// True while an install runs; only then does closing ask for confirmation.
    /// </summary>
    bool busy;
    readonly bool noShortcut, noStart;

    public SetupForm(string dir, bool noShortcut, bool noStart)
    {
        this.noShortcut = noShortcut;
        this.noStart = noStart;
        Text = "Inatium Conquer Setup";
        ClientSize = new Size(560, 330);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg; ForeColor = Text1;
        Font = new Font("Segoe UI", 9.5f);
        // If the icon cannot be extracted, the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label { Text = "INATIUM CONQUER", Left = 28, Top = 22, Width = 500, Height = 44,
            ForeColor = Gold, Font = new Font("Georgia", 24, FontStyle.Bold), BackColor = Color.Transparent };
        Label sub = new Label { Text = "The game downloads once, then updates itself.", Left = 30, Top = 68, Width = 500,
            ForeColor = Text2, BackColor = Color.Transparent };
        Label folderLabel = new Label { Text = "Install folder", Left = 30, Top = 108, Width = 300, ForeColor = Text1 };

        folder = new TextBox { Left = 30, Top = 132, Width = 400, Text = dir, BackColor = Panel2, ForeColor = Text1,
            BorderStyle = BorderStyle.FixedSingle };
        browse = Flat("Browse...", 440, 130, 90, 27, false);

        info = new Label { Left = 30, Top = 164, Width = 500, Height = 36, ForeColor = Text2,
            Text = "Reading the game's file list..." };

        bar = new GoldBar { Left = 30, Top = 208, Width = 500, Height = 14, Fill = Gold, Back = Panel2 };

        status = new Label { Left = 30, Top = 228, Width = 500, Height = 36, ForeColor = Text2 };

        go = Flat("Install", 380, 274, 150, 36, true);

        Controls.AddRange(new Control[] { title, sub, folderLabel, folder, browse, info, bar, status, go });

        browse.Click += (s, e) =>
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Where should the game go?";
                dlg.SelectedPath = folder.Text;
                // Refreshes the size line for the newly picked folder.
                if (dlg.ShowDialog(this) == DialogResult.OK) { folder.Text = dlg.SelectedPath; ShowSpace(); }
            }
        };
        folder.Leave += delegate { ShowSpace(); };
        go.Click += delegate
        {
            // The same button closes the form once Done has relabelled it "Close".
            if (go.Text == "Close") { Close(); return; }
            Start();
        };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (!busy) return;
            if (MessageBox.Show(this, "Stop the download? It goes on from here the next time you start the setup.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            cancel.Set();
            // Waits up to 10 s for the worker to see the cancel. The thread is a background
            // thread, so it does not keep the process alive past that.
            if (work != null) work.Join(10000);
        };
        Shown += delegate
        {
            // the manifest read can take a moment - let the window up first
            new Thread(delegate()
            {
                CdnManifest m = null;
                string err = null;
                // Uses fresh options with only Log set, so the fetch runs with the defaults;
                // cancel lets a close abort it.
                try { m = CdnSync.FetchManifest(Installer.Cdn, new CdnOptions { Log = Installer.Log }, cancel); }
                catch (Exception ex) { err = ex.Message; }
                // BeginInvoke throws once the window handle is gone, and that is swallowed so the
                // thread ends quietly.
                try { BeginInvoke(new Action(delegate
                    {
                        manifest = m;
                        // Without a manifest, Start skips the free-space check, so Install can
                        // still be tried.
                        if (m == null) info.Text = "The download server is not reachable right now (" + err + "). Install tries again.";
                        else ShowSpace();
                    })); } catch { }
            }) { IsBackground = true }.Start();
        };
    }

    /// <summary>
    /// The main flag picks the gold, bold, larger look for the primary action; other buttons get
    /// the dark panel look.
    /// </summary>
    Button Flat(string text, int x, int y, int w, int h, bool main)
    {
        Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand, BackColor = main ? Gold : Panel2, ForeColor = main ? Bg : Text1,
            Font = new Font("Segoe UI", main ? 11 : 9.5f, main ? FontStyle.Bold : FontStyle.Regular) };
        b.FlatAppearance.BorderColor = GoldDark;
        b.FlatAppearance.MouseOverBackColor = main ? Color.FromArgb(232, 192, 100) : Color.FromArgb(48, 40, 28);
        return b;
    }

    string Folder()
    {
        // Trims spaces, then surrounding quotes, so both " C:\Games " and "\"C:\Games\"" become
        // C:\Games.
        return folder.Text.Trim().Trim('"');
    }

    void ShowSpace()
    {
        // Does nothing until the manifest has arrived.
        if (manifest == null) return;
        string dir = Folder();
        long need = Setup.StillNeeded(manifest, dir);
        long free = Setup.FreeBytes(dir);
        info.Text = "The game: " + CdnSync.Mb(manifest.TotalBytes) + " (" + manifest.Files.Count + " files). "
            + "Still to download: " + CdnSync.Mb(need) + "."
            + (free >= 0 ? "  Free on that drive: " + CdnSync.Mb(free) + "." : "");
        // Turns red when the free space is known (not negative) and is below the amount needed
        // plus 200 MB (209715200 bytes). Start uses the same margin.
        info.ForeColor = free >= 0 && free < need + 209715200L ? Color.FromArgb(230, 110, 90) : Text2;
    }

    void Start()
    {
        string dir = Folder();
        // A folder that already holds other files and no game install gets the game in a
        // subfolder of its own instead.
        try
        {
            // A folder holding Conquer.exe or log\cdn-parts counts as an existing or interrupted
            // install and is used as it is, so a resumed run keeps its parts.
            if (Directory.Exists(dir)
                && !File.Exists(Path.Combine(dir, "Conquer.exe"))
                && Directory.GetFileSystemEntries(dir).Length > 0
                && !Directory.Exists(Path.Combine(dir, "log\\cdn-parts")))
            {
                // The text box is updated so the user sees the folder actually used.
                dir = Path.Combine(dir, "InatiumConquer");
                folder.Text = dir;
            }
        }
        catch { }
        // A reported problem stops here; a warning only asks for confirmation.
        string bad = Setup.FolderProblem(dir);
        if (bad != null) { MessageBox.Show(this, bad, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        string warn = Setup.FolderWarning(dir);
        if (warn != null && MessageBox.Show(this, warn + "\r\n\r\nInstall there anyway?", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // A failure in MakeFolder or in writing the probe goes to the same handler and
            // message.
            Setup.MakeFolder(dir, Installer.Log);
            // make sure we can write there before downloading a few hundred MB
            string probe = Path.Combine(dir, "write.test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Cannot write into that folder (" + ex.Message + "). Pick another one.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // tell the player before starting when the drive is too full for the download
        if (manifest != null)
        {
            long need = Setup.StillNeeded(manifest, dir);
            long free = Setup.FreeBytes(dir);
            // A negative free value skips this check.
            if (free >= 0 && free < need + 209715200L)
            {
                MessageBox.Show(this, "Not enough free space: the game needs " + CdnSync.Mb(need) + " more, "
                    + "the drive has " + CdnSync.Mb(free) + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        try
        {
            // The folder is stored under the current user before downloading; a registry failure
            // is ignored and does not stop the install.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Installer.RegKey))
                k.SetValue("InstallDir", Path.GetFullPath(dir));
        }
        catch { }

        busy = true;
        // Inputs are locked so the folder cannot change while the worker uses it.
        go.Enabled = false; browse.Enabled = false; folder.ReadOnly = true;
        go.Text = "Installing...";
        status.ForeColor = Text2;
        work = new Thread(delegate()
        {
            CdnResult r = null;
            string err = null;
            try
            {
                r = Setup.Run(dir, delegate(int p, string t)
                {
                    // Progress arrives on download threads, so the bar and status are set through
                    // BeginInvoke; failures after the window is gone are ignored.
                    try { BeginInvoke(new Action(delegate { bar.Value = p; status.Text = t; })); } catch { }
                }, cancel, Installer.Log);
            }
            catch (Exception ex) { err = ex.Message; }
            // After a cancel, Done is skipped because the form is closing.
            if (cancel.WaitOne(0)) return;
            try { BeginInvoke(new Action(delegate { Done(dir, r, err); })); } catch { }
        }) { IsBackground = true, Name = "install" };
        work.Start();
    }

    void Done(string dir, CdnResult r, string err)
    {
        busy = false;
        // err is set only when Setup.Run threw, and it is shown in preference to r.Error.
        if (r == null || !r.Ok)
        {
            status.ForeColor = Color.FromArgb(230, 110, 90);
            status.Text = "Not finished: " + (err ?? r.Error) + ". What arrived is kept; Try again goes on from there.";
            go.Text = "Try again";
            // Re-enables the inputs; pressing Try again runs Start again, which resumes from the
            // kept parts.
            go.Enabled = true; browse.Enabled = true; folder.ReadOnly = false;
            return;
        }
        bar.Value = 100;
        // Finish runs on the UI thread, and only after a fully successful run.
        try { Setup.Finish(dir, r, noShortcut, noStart, Installer.Log); }
        catch (Exception ex)
        {
            status.Text = "Installed, but: " + ex.Message;
            // The button becomes Close, while the folder and Browse stay locked.
            go.Text = "Close";
            go.Enabled = true;
            return;
        }
        status.Text = "Installed. The game is starting...";
        // A Windows Forms timer ticks on the UI thread, so Close runs there after 2.5 s.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 2500;
        t.Tick += delegate { t.Stop(); Close(); };
        t.Start();
    }
}
