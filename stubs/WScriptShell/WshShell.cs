// Stand-in for Windows Script Host's WScript.Shell, which Windows alone has.
// Microsoft.VisualBasic's CreateObject("WScript.Shell") finds this class by its ProgId under Mono.
// A shortcut is saved as a small text file that holds its target and working folder.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell
{
    public WshShortcut CreateShortcut(string path)
    {
        return new WshShortcut { FullName = path };
    }
}

public class WshShortcut
{
    public string FullName;
    public string TargetPath;
    public string WorkingDirectory;

    public void Save()
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(FullName));
        Directory.CreateDirectory(folder);
        File.WriteAllText(FullName, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\n");
    }
}
