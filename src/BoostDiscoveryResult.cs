/*
 * Projects a checked automatic choice into an anonymous answer object; Choice must be set before
 * PublicView is called, and tcp and udp are always reported true.
 */
namespace VelsaFen;

// Checked automatic-selection result and the public answer returned to the client.
internal sealed class BoostDiscoveryResult
{
    internal AutoRouteChoice Choice;

    internal object PublicView()
    {
        return new
        {
            route = Choice.Endpoint.Id,
            entry = Choice.Endpoint.EntryId ?? "",
            exit = AutoRoutePicker.Exit(Choice.Endpoint),
            selection = Choice.PublicView(),
            tcp = true,
            udp = true
        };
    }
}
