// Stand-in entry point: one program for every stand-in; the file name it runs under says which one it is
// (sing-box.exe and xray.exe: the engine; winws.exe: the DPI tool; a name with "setup": the maker's
// installer); otherwise the first argument names the role ("world", "addresses").
using System;
using System.IO;

namespace VelsaFen.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            if (name == "sing-box" || name == "xray") return Engine.Run(name, args);
            if (name == "winws") return Winws.Run(args);
            if (name.Contains("setup")) return Installer.Run(args);
            string role = args.Length > 0 ? args[0] : "";
            if (role == "world") return World.Run(args);
            if (role == "addresses") return World.Addresses(args);
            Console.Error.WriteLine("usage: stubs.exe world|addresses …, or run as core/sing-box.exe, core/xray.exe, winws.exe");
            return 2;
        }
    }
}
