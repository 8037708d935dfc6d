// Stand-in for the BOOST nodes' UDP services (placeholder until they are written).
namespace VelsaFen.Stubs
{
    static class BoostNodes
    {
        // Starts UDP 19119 and 19120 on every BOOST exit's own address.
        public static void Start(WorldData data) { }
    }
}
