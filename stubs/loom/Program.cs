// Stand-in for LoomDB's own loom.exe, the payload the setup installs; the real program is no
// part of this code. Each start appends one line to loom.log in its own folder and prints it:
// "service install" for those two arguments, "shell" for none (the interactive shell).
using System;
using System.IO;

namespace LoomDB.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string line;
            if (args.Length == 0)
                line = "shell";
            else if (args.Length == 2 && args[0] == "service" && args[1] == "install")
                line = "service install";
            else
                return 1;

            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loom.log"), line + Environment.NewLine);
            Console.WriteLine(line);
            return 0;
        }
    }
}
