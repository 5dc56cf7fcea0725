// Stand-in for Windows' reg.exe: takes the one form that Setup sends,
//   reg add "HKCU\KEY" /v NAME /d DATA /f
// and writes that string value through Microsoft.Win32.Registry (Mono keeps its own registry).
using System;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        if (args.Length < 6 || args[0] != "add" || !args[1].StartsWith(@"HKCU\"))
        {
            Console.Error.WriteLine("reg stand-in: only  add \"HKCU\\KEY\" /v NAME /d DATA /f");
            return 1;
        }
        string name = null, data = "";
        for (int i = 2; i < args.Length - 1; i++)
        {
            if (args[i] == "/v") name = args[i + 1];
            if (args[i] == "/d") data = args[i + 1];
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(args[1].Substring(5)))
            key.SetValue(name, data);
        return 0;
    }
}
