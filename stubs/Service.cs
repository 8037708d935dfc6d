// Stand-in for the maker's service (placeholder until it is written).
namespace VelsaFen.Stubs
{
    sealed class Service
    {
        public Service(WorldData data) { }
        // The reply to a request for service.example, authority.example or 203.0.113.10:8443; null when not its own.
        public HttpReply Handle(HttpRequest request) { return null; }
    }
}
