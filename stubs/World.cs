// The network world (placeholder).
namespace VelsaFen.Stubs
{
    static class World
    {
        public static int Run(string[] args) { return 2; }
        public static int Addresses(string[] args) { return 2; }
    }
}
