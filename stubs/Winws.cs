// Stand-in for core/dpi/winws.exe (placeholder).
namespace VelsaFen.Stubs
{
    static class Winws
    {
        public static int Run(string[] args) { return 2; }
    }
}
