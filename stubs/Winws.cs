// Stand-in for core/dpi/winws.exe, the DPI tool: it does no packet work. It appends its arguments as
// one line (an argument with spaces in double quotes) to $STUBS_RUN/winws.txt, or to winws.txt beside itself when
// STUBS_RUN is unset, says so on stdout, and runs until it is killed or its parent process is gone.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace VelsaFen.Stubs
{
    static class Winws
    {
        public static int Run(string[] args)
        {
            string folder = Environment.GetEnvironmentVariable("STUBS_RUN");
            if (string.IsNullOrEmpty(folder)) folder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string line = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            File.AppendAllText(Path.Combine(folder, "winws.txt"), line + "\n");
            Console.WriteLine("winws stand-in: started with " + args.Length + " arguments");
            int parent = Parent();
            while (Parent() == parent) Thread.Sleep(500);
            return 0;
        }

        // The parent process id from /proc/self/stat (the field after the state, past the name in parentheses).
        static int Parent()
        {
            string stat = File.ReadAllText("/proc/self/stat");
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }
    }
}
