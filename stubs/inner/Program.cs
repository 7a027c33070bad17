/*
 * Stand-in for the inner host program (Code\bin\x64\Debug\HostProgram.exe), which is not part of
 * this project. It writes its arguments and working directory to inner_out.txt beside itself, then
 * stays running while HostProgram.hold exists beside it, so the launcher can see it running.
 */
using System;
using System.IO;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        File.WriteAllText(Path.Combine(dir, "inner_out.txt"), string.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
        while (File.Exists(Path.Combine(dir, "HostProgram.hold"))) Thread.Sleep(200);
    }
}
