// Rules of the service-access area: error capture from core logs.
using System;
using Xunit;

namespace VelsaFen.Tests
{
    public class AccessTests
    {
        static readonly DateTime Now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void FailureLineNamesItsDestination()
        {
            var capture = new ConnectionErrorCapture();
            Assert.Equal("203.0.113.7:443", capture.Observe("core", "+0000 2026-12-15 12:00:00 ERROR [1234567 5.0s] connection: open outbound connection: dial tcp 203.0.113.7:443: i/o timeout", Now));
            Assert.Equal("remote", capture.LastScope);
            Assert.Equal("example.org", capture.Observe("core", "ERROR [7654321 0ms] dns: lookup example.org: no such host", Now));
        }

        [Fact]
        public void FailureWithoutDestinationTakesTheOneItsConnectionOpened()
        {
            var capture = new ConnectionErrorCapture();
            Assert.Null(capture.Observe("a", "2026/12/15 12:00:00 [Info] [3362389112] proxy/socks: TCP Connect request to 192.168.1.20:8080", Now));
            Assert.Equal("192.168.1.20:8080", capture.Observe("a", "2026/12/15 12:00:01 [Info] [3362389112] app/proxyman/outbound: failed to process outbound traffic > proxy/vless/outbound: failed to find an available destination > common/retry: all retry attempts failed", Now));
            Assert.Equal("local", capture.LastScope);
            // Another core's connection with the same id knows nothing of it.
            Assert.Equal("unknown", capture.Observe("b", "[Info] [3362389112] app/proxyman/outbound: failed to find an available destination", Now));
            Assert.Equal("unknown", capture.LastScope);
            Assert.Null(capture.Observe("b", "INFO [1496338712 0ms] inbound/mixed[mixed-in]: inbound connection to www.example.org:443", Now));
            Assert.Equal("www.example.org:443", capture.Observe("b", "ERROR [1496338712 3s] inbound/mixed[mixed-in]: process connection from 127.0.0.1:60416: TLS handshake: EOF", Now));
        }

        [Fact]
        public void OrdinaryAndCancelledLinesAreNoFailures()
        {
            var capture = new ConnectionErrorCapture();
            Assert.Null(capture.Observe("core", "INFO [1234567 0ms] outbound/vless[node-1]: outbound connection to example.org:443", Now));
            Assert.Null(capture.Observe("core", "ERROR [1234567 9s] connection: connection upload closed: context canceled", Now));
            Assert.Null(capture.Observe("core", "", Now));
        }
    }
}
