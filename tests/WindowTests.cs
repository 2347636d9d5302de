/*
 * Checks the window through the shared fixture. The address label should show the machine's first
 * IPv4 address with the fallback WebSocket port, and the status should start Disconnected. A
 * WebSocket client connecting and then closing should move the status to Connected(1) and back.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using WebSocketSharp;
using Xunit;

namespace Magic_Gamepad.Tests
{
    [Collection("form")]
    public class WindowTests
    {
        private readonly FormFixture _fixture;

        public WindowTests(FormFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ShowsAddressOnTheFallbackPortAndDisconnected()
        {
            IPAddress address = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            Assert.Equal($"{address}:{FormFixture.WebSocketPort}", _fixture.Label("labelIPAddress"));
            Assert.Equal("Disconnected", _fixture.Label("labelStatus"));
        }

        [Fact]
        public void WebSocketClientTurnsStatusConnectedAndBack()
        {
            using (var client = new WebSocket($"ws://{IPAddress.Loopback}:{FormFixture.WebSocketPort}/"))
            {
                client.Connect();
                // Polled because the label is updated on another thread some time after the
                // handshake completes.
                Assert.True(FormFixture.WaitFor(() => _fixture.Label("labelStatus") == "Connected(1)"));
                client.Close();
                Assert.True(FormFixture.WaitFor(() => _fixture.Label("labelStatus") == "Disconnected"));
            }
        }
    }
}
