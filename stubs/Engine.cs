// Stand-in for sing-box.exe and xray.exe (placeholder until the engine is written).
namespace VelsaFen.Stubs
{
    static class Engine
    {
        public static int Run(string name, string[] args) { return 2; }
    }
}
