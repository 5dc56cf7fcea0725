// Stand-in for GroovePressing.exe, the program the setup installs, which is not part of this repo.
// When started it appends a line with its working folder to started.txt there, and exits.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        File.AppendAllText("started.txt", Environment.CurrentDirectory + Environment.NewLine);
    }
}
