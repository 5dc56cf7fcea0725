/*
 * Tests the installer end to end. Each test opens a SetupWizard on its own temp folder, clicks
 * visible buttons by their text, and pumps the UI queue while the install runs. It then checks the
 * copied files, the shortcuts, the registry entry, the log and the exit code. Payload rebuilds the
 * shared app folder that Install reads, so a test sets the files it needs first. Percent reporting
 * and the reg.exe route are called on Setup directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One wizard at a time: they share the payload folder, the registry entry and the UI thread's queue.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives SetupWizard through its own buttons, found by their text, with Setup behind it as in
/// Setup.exe; the stand-ins from stubs/ lie beside the tests as they lie beside Setup.exe.
/// </summary>
public class WizardTests : IDisposable
{
    /// <summary>
    /// Must match Setup's UninstallKey; tests delete and read it under HKEY_CURRENT_USER.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GroovePressing";
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string App = Path.Combine(Base, "app");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh GUID folder and
    /// Dispose removes only that one.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "gp-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// With the test output folder first on PATH, RegisterUninstallViaReg starts the reg.exe that
    /// lies beside the tests.
    /// </summary>
    static WizardTests()
    {
        // The reg.exe stand-in first on PATH, as stubs/run puts it.
        Environment.SetEnvironmentVariable("PATH", Base + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    // Lays out app/ beside the tests with these files; GroovePressing.exe is the stand-in program.
    static void Payload(params string[] files)
    {
        // Deleting first keeps earlier tests' files out of this payload; Payload() with no names
        // leaves no app folder, which makes Install throw.
        if (Directory.Exists(App)) Directory.Delete(App, true);
        foreach (string f in files)
        {
            string path = Path.Combine(App, f);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The program file is copied so Launch can run it; every other file holds "new " plus
            // its name, which the overwrite check reads back.
            if (f == "GroovePressing.exe") File.Copy(Path.Combine(Base, f), path);
            else File.WriteAllText(path, "new " + f);
        }
    }

    static string[] Links()
    {
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Groove Pressing.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Groove Pressing.lnk"),
        };
    }

    /// <summary>
    /// Yields nested controls depth first, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control c)
    {
        foreach (Control x in c.Controls)
        {
            yield return x;
            foreach (Control y in All(x)) yield return y;
        }
    }

    /// <summary>
    /// Returns the first visible control of type T with exactly this text, or null; hidden pages
    /// are skipped, so a match means its page is showing.
    /// </summary>
    static T Shown<T>(Form w, string text) where T : Control
    {
        return All(w).OfType<T>().FirstOrDefault(c => c.Visible && c.Text == text);
    }

    /// <summary>
    /// Fails, naming the text, if no visible button matches; DoEvents runs the work the click
    /// queued before the next check.
    /// </summary>
    static void Click(Form w, string text)
    {
        Button b = Shown<Button>(w, text);
        Assert.True(b != null, "no button " + text);
        b.PerformClick();
        Application.DoEvents();
    }

    /// <summary>
    /// Processes the UI queue every 10 ms so the wizard's updates can happen, and fails after 30
    /// seconds.
    /// </summary>
    static void PumpUntil(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// One DoEvents after Show lets the first page appear before any lookup.
    /// </summary>
    SetupWizard Open()
    {
        var w = new SetupWizard(_dir);
        w.Show();
        Application.DoEvents();
        return w;
    }

    SetupWizard Installed()
    {
        SetupWizard w = Open();
        Click(w, "下一步");
        Click(w, "安装");
        PumpUntil(() => Shown<Button>(w, "完成") != null);
        return w;
    }

    [Fact]
    public void NextShowsTheLocationPageAndBackReturns()
    {
        using (SetupWizard w = Open())
        {
            Click(w, "下一步");
            Assert.NotNull(Shown<Label>(w, "第 2 步，共 3 步"));
            Assert.NotNull(Shown<Button>(w, "安装"));
            Assert.Equal(_dir, All(w).OfType<TextBox>().Single().Text);
            Click(w, "上一步");
            Assert.NotNull(Shown<Label>(w, "准备安装"));
            Assert.Null(Shown<Button>(w, "上一步"));
        }
    }

    [Fact]
    public void InstallCopiesOverwritesMakesShortcutsAndRegisters()
    {
        // An old a.txt placed first shows that Install overwrites; removing the links and the key
        // means whatever is found afterwards comes from this run.
        Payload("a.txt", Path.Combine("sub", "b.txt"));
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "old");
        foreach (string l in Links()) File.Delete(l);
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);

        using (Installed()) { }

        Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(_dir, "a.txt")));
        Assert.True(File.Exists(Path.Combine(_dir, "sub", "b.txt")));
        foreach (string l in Links())
            Assert.Contains("TargetPath=" + Path.Combine(_dir, "GroovePressing.exe"), File.ReadAllText(l));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
        {
            Assert.Equal("Groove Pressing", k.GetValue("DisplayName"));
            Assert.Equal("1.9.1", k.GetValue("DisplayVersion"));
            Assert.Equal(_dir, k.GetValue("InstallLocation"));
            string uninstall = (string)k.GetValue("UninstallString");
            // The uninstall command must name both links, the folder and the key it removes.
            foreach (string part in Links().Concat(new[] { _dir, Key })) Assert.Contains(part, uninstall);
        }
    }

    [Fact]
    public void InstallReportsRisingPercentsWithin2To92()
    {
        Payload("a.txt", "b.txt", "c.txt");
        var percents = new List<int>();
        Setup.Install(_dir, (pct, msg) => percents.Add(pct));
        Assert.Equal(3, percents.Count);
        // Equal to its own distinct, sorted copy only if every percent is higher than the one
        // before; three files give 2, 32, 62.
        Assert.Equal(percents.Distinct().OrderBy(p => p), percents);
        Assert.InRange(percents.First(), 2, 92);
        Assert.InRange(percents.Last(), 2, 92);
    }

    [Fact]
    public void MissingPayloadShowsTheFailurePageAndCloseExits1()
    {
        Payload();
        string log = Path.Combine(Path.GetTempPath(), "GroovePressing-setup.log");
        // Deleted first so the failure text found later must come from this run.
        File.Delete(log);
        using (SetupWizard w = Open())
        {
            Click(w, "下一步");
            Click(w, "安装");
            PumpUntil(() => Shown<Button>(w, "关闭") != null);
            Assert.NotNull(Shown<Label>(w, "安装没有完成"));
            // The empty app folder's path appears because the failure page shows Install's
            // exception message.
            Assert.Contains(All(w).OfType<Label>(), l => l.Visible && l.Text.Contains(App));
            Assert.Contains("向导安装失败", File.ReadAllText(log));
            Click(w, "关闭");
            Assert.True(w.IsDisposed);
            Assert.Equal(1, w.ExitCode);
        }
    }

    [Fact]
    public void CancelExits2AndCloseIsRefusedWhileInstalling()
    {
        using (SetupWizard w = Open())
        {
            Click(w, "取消");
            Assert.True(w.IsDisposed);
            Assert.Equal(2, w.ExitCode);
        }
        Payload("a.txt");
        using (SetupWizard w = Open())
        {
            Click(w, "下一步");
            Click(w, "安装");
            // Called before any pumping, so it reaches the wizard while the install is still
            // running; the wizard stays open and the install still finishes.
            w.Close();
            Assert.False(w.IsDisposed);
            PumpUntil(() => Shown<Button>(w, "完成") != null);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FinishExits0AndStartsTheProgramOnlyWhenTicked(bool launch)
    {
        Payload("GroovePressing.exe");
        // The program writes started.txt in its working folder, which Launch sets to the install
        // folder.
        string started = Path.Combine(_dir, "started.txt");
        using (SetupWizard w = Installed())
        {
            All(w).OfType<CheckBox>().Single().Checked = launch;
            Click(w, "完成");
            Assert.Equal(0, w.ExitCode);
        }
        if (launch) PumpUntil(() => File.Exists(started));
        else
        {
            // Three seconds give a started program time to write the file, so its absence shows
            // nothing was started.
            Thread.Sleep(3000);
            Assert.False(File.Exists(started));
        }
    }

    [Fact]
    public void RegRouteWritesTheEntryWithItsQuotesWhole()
    {
        // Removed first so the values read back come only from the reg.exe route.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        Setup.RegisterUninstallViaReg(_dir);
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
        {
            Assert.Equal("Groove Pressing", k.GetValue("DisplayName"));
            Assert.Equal(_dir, k.GetValue("InstallLocation"));
            string uninstall = (string)k.GetValue("UninstallString");
            // The quotes around the folder and around the key must survive reg.exe's argument
            // splitting.
            Assert.StartsWith("cmd.exe /c rd /s /q \"" + _dir + "\" & del /q \"", uninstall);
            Assert.EndsWith("\\GroovePressing\" /f", uninstall);
        }
    }
}
