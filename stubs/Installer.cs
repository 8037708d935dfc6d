// Stand-in for the maker's installer inside a release (an Inno Setup program): it records the switches it was started
// with, one line in $STUBS_RUN/installer.txt (beside itself when STUBS_RUN is unset), and exits 0. Nothing is installed.
using System;
using System.IO;

namespace VelsaFen.Stubs
{
    static class Installer
    {
        public static int Run(string[] args)
        {
            string folder = Environment.GetEnvironmentVariable("STUBS_RUN");
            if (string.IsNullOrEmpty(folder)) folder = Path.GetDirectoryName(typeof(Installer).Assembly.Location);
            File.AppendAllText(Path.Combine(folder, "installer.txt"), string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
