// Stand-in for the maker's installer inside a release (placeholder).
namespace VelsaFen.Stubs
{
    static class Installer
    {
        public static int Run(string[] args) { return 2; }
    }
}
