/*
 * Installs through the real SetupForm on a UI thread of its own, with Installer.Cdn pointed at a
 * TestCdn. It then checks the fetched files and, in the second test, that the install folder is
 * remembered under the registry key Installer.RegKey.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>Needs a display (Xvfb); one class, so its tests never run at once</summary>
public class WindowTests
{
    /// <summary>Opens SetupForm as Main does, clicks Install once the sizes show, and waits for the window to close itself</summary>
    static void WindowInstall(TestCdn cdn, string dir)
    {
        Installer.Cdn = cdn.Url;
        SetupForm form = null;
        var ui = new Thread(() => { form = new SetupForm(dir, true, true); Application.Run(form); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Button go = null;
        // Polls every 100 ms, for up to 300 tries (30 seconds), through Invoke on the UI thread
        // until a label starting "The game: " appears, then takes the Install button.
        for (int i = 0; i < 300 && go == null; i++)
        {
            Thread.Sleep(100);
            try
            {
                form.Invoke(new Action(() =>
                {
                    if (form.Controls.OfType<Label>().Any(l => l.Text.StartsWith("The game: "))) { go = form.Controls.OfType<Button>().First(b => b.Text == "Install"); }
                }));
            }
            catch (Exception) when (form == null || !form.IsHandleCreated) { }
        }
        Assert.NotNull(go);
        form.Invoke(new Action(() => go.PerformClick()));
        Assert.True(ui.Join(60000), "the window did not close itself");
    }

    [Fact]
    public void WindowInstallFetchesTheFilesAndCloses()
    {
        using (var cdn = new TestCdn())
        {
            var dir = TestCdn.Temp();
            WindowInstall(cdn, dir);
            Assert.Equal(cdn.Big, File.ReadAllBytes(Path.Combine(dir, "big.bin")));
            Assert.Equal(cdn.A, File.ReadAllBytes(Path.Combine(dir, "data", "a.dat")));
            Assert.True(File.Exists(Path.Combine(dir, "launcher.ini")));
        }
    }

    [Fact]
    public void TheLastInstallFolderIsOfferedNextTime()
    {
        // The key is removed, without throwing if it is absent, so the default folder is the
        // built-in one.
        Registry.CurrentUser.DeleteSubKeyTree(Installer.RegKey, false);
        Assert.EndsWith("TorriviaConquer", Installer.DefaultFolder());
        using (var cdn = new TestCdn())
        {
            var dir = TestCdn.Temp();
            WindowInstall(cdn, dir);
            Assert.Equal(Path.GetFullPath(dir), Installer.DefaultFolder());
        }
    }
}
