/*
 * Installs a per-user copy of the program. Main runs a wizard on a folder under the local
 * application data folder, and the public static methods carry out the steps: stop running copies,
 * copy the app folder from beside the executable, clear the download mark on the copied files,
 * create two shortcuts, write an uninstall entry and start the program. Install saves its target
 * folder in a static field that AllowExeLaunch reads, so AllowExeLaunch works only after a
 * successful Install. Both registry routes write the same name/value list from UninstallValues.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;

/// <summary>
/// 安装程序本体：启动向导，并做向导里的每一步实际工作。
/// 程序文件放在 Setup.exe 旁边的 app 文件夹里。
/// </summary>
static class Setup
{
    /// <summary>
    /// Used as the process name StopRunning matches, as the default folder name, and, with ".exe"
    /// added by ExePath, as the file that the shortcuts, the icon entry and Launch point at.
    /// </summary>
    const string ExeName     = "GroovePressing";
    const string LinkName    = "Groove Pressing.lnk";
    /// <summary>
    /// Relative to HKEY_CURRENT_USER; both registration routes and the reg delete in the uninstall
    /// command use this path, so a change here reaches all three.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GroovePressing";

    // The folder of the last Install, for AllowExeLaunch.
    static string _installed;

    /// <summary>
    /// Win32 DeleteFile takes a path with a stream suffix such as ":Zone.Identifier" and deletes
    /// just that stream; it returns false when the stream is missing, and the result goes unused.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFile(string path);

    /// <summary>
    /// The process exit code is the wizard's ExitCode, which the tests show is 0 after finishing, 1
    /// after closing the failure page and 2 after cancelling.
    /// </summary>
    [STAThread]
    static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per user, so no admin rights are needed (the uninstall entry is under HKCU too).
        var wizard = new SetupWizard(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ExeName));
        // Run blocks until the wizard closes, so ExitCode is read only after the user has left it.
        Application.Run(wizard);
        return wizard.ExitCode;
    }

    /// <summary>
    /// Appends one timestamped line per call to a log in the temp folder; the file keeps growing
    /// across runs.
    /// </summary>
    public static void Log(string msg)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "GroovePressing-setup.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
        }
        catch { /* 日志写不了也不能影响安装 */ }
    }

    /// <summary>
    /// GetProcessesByName takes the name without ".exe"; each match is killed and then waited for,
    /// so it has ended before the loop moves on.
    /// </summary>
    public static void StopRunning()
    {
        foreach (Process p in Process.GetProcessesByName(ExeName))
        {
            // A process that has already exited throws here, and needs no waiting.
            try { p.Kill(); p.WaitForExit(); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Copies every file under the app folder into dir, keeping subfolders and replacing existing
    /// files, and calls report once before each copy. A missing or empty app folder throws before
    /// anything is copied, and _installed changes only after the last copy succeeds.
    /// </summary>
    public static void Install(string dir, Action<int, string> report)
    {
        string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
        string[] files = Directory.Exists(src)
            ? Directory.GetFiles(src, "*", SearchOption.AllDirectories) : new string[0];
        if (files.Length == 0)
            throw new IOException("安装包不完整：找不到程序文件夹 " + src + "，或者它是空的。");

        // The percent is 2 + 90*i/n in integer math, multiplied first so the division loses
        // little: three files report 2, 32 and 62, and it stays below 92 because i never reaches
        // n.
        for (int i = 0; i < files.Length; i++)
        {
            // GetFiles returns paths that start with src, so cutting src and one separator leaves
            // the relative path, such as sub\b.txt.
            string rel = files[i].Substring(src.Length + 1);
            // 2..92 belongs to the copy; the wizard reports the rest.
            report(2 + 90 * i / files.Length, "正在复制 " + rel);
            string target = Path.Combine(dir, rel);
            // Creates each missing parent folder and does nothing if it already exists, so nested
            // files also land in a new folder.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(files[i], target, true);
        }
        _installed = dir;
    }

    /// <summary>
    /// Walks the folder saved by Install and removes each file's Zone.Identifier stream, so it must
    /// run after Install in the same process.
    /// </summary>
    public static void AllowExeLaunch()
    {
        // Deleting the Zone.Identifier stream drops the "downloaded from the internet" mark.
        foreach (string f in Directory.GetFiles(_installed, "*", SearchOption.AllDirectories))
            DeleteFile(f + ":Zone.Identifier");
    }

    static string ExePath(string dir)
    {
        return Path.Combine(dir, ExeName + ".exe");
    }

    /// <summary>
    /// Index 0 is the desktop link and index 1 the Start menu link; UninstallValues refers to both
    /// by index.
    /// </summary>
    static string[] Shortcuts()
    {
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LinkName),
        };
    }

    /// <summary>
    /// Creates the WScript.Shell COM object by its ProgId and calls it late-bound through dynamic;
    /// each link gets the same target and uses dir as its working folder.
    /// </summary>
    public static void MakeShortcuts(string dir)
    {
        dynamic shell = Interaction.CreateObject("WScript.Shell");
        foreach (string path in Shortcuts())
        {
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = ExePath(dir);
            link.WorkingDirectory = dir;
            link.Save();
        }
    }

    // The Apps & Features entry, as name/value pairs, for both registry routes.
    static string[][] UninstallValues(string dir)
    {
        // In the uninstall command, & runs each part after the one before regardless of its
        // result, so the registry entry is deleted last.
        string[] links = Shortcuts();
        // No uninstaller ships, so cmd.exe removes the folder, the shortcuts and this entry; the music stays.
        string uninstall = "cmd.exe /c rd /s /q \"" + dir + "\" & del /q \"" + links[0] + "\" \"" + links[1] +
                           "\" & reg delete \"HKCU\\" + UninstallKey + "\" /f";
        return new[]
        {
            new[] { "DisplayName",     "Groove Pressing" },
            new[] { "DisplayVersion",  "1.9.1" },
            new[] { "DisplayIcon",     ExePath(dir) },
            new[] { "InstallLocation", dir },
            new[] { "UninstallString", uninstall },
        };
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it, and SetValue stores each pair as a string,
    /// replacing any earlier value of that name.
    /// </summary>
    public static void RegisterUninstall(string dir)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            foreach (string[] v in UninstallValues(dir)) key.SetValue(v[0], v[1]);
    }

    /// <summary>
    /// Runs reg.exe once per pair, hidden, and waits for each run before starting the next.
    /// </summary>
    public static void RegisterUninstallViaReg(string dir)
    {
        foreach (string[] v in UninstallValues(dir))
        {
            // The backslash before each quote keeps the quote inside the /d argument when the
            // command line is split into arguments, so the quoted paths in UninstallString arrive
            // whole.
            var psi = new ProcessStartInfo("reg.exe", "add \"HKCU\\" + UninstallKey + "\" /v " + v[0] +
                                           " /d \"" + v[1].Replace("\"", "\\\"") + "\" /f");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi)) p.WaitForExit();
        }
    }

    /// <summary>
    /// Starts the program without waiting for it; with dir as the working folder, relative paths
    /// the program uses point into the install folder.
    /// </summary>
    public static void Launch(string dir)
    {
        var psi = new ProcessStartInfo(ExePath(dir));
        psi.WorkingDirectory = dir;
        Process.Start(psi);
    }
}
