/*
 * Checks the form's Bluetooth path end to end. One test checks that a connecting phone moves the
 * status label to Connected(1) and back and that its text becomes input. The other checks that the
 * listener stops and starts as the adapter file flips between False and True. Both tests use the
 * fixture's single form, so they assume no other phone is connected at the time.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Magic_Gamepad.Tests
{
    // A phone over "Bluetooth" is a TCP client of the stand-in's port; the adapter is the stand-in WMI's file.
    [Collection("form")]
    public class BluetoothServerTests
    {
        private readonly FormFixture _fixture;

        public BluetoothServerTests(FormFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Tells whether anything is listening on the Bluetooth port: a refused connect throws
        /// SocketException and gives false. The probe is closed at once, but the server still
        /// accepts it and briefly counts it as a user.
        /// </summary>
        private static bool Accepts()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, FormFixture.BluetoothPort);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void ClientTurnsStatusConnectedAndSendsInput()
        {
            int mark = _fixture.Mark();
            using (var phone = new TcpClient())
            {
                phone.Connect(IPAddress.Loopback, FormFixture.BluetoothPort);
                // Polled because the label changes on the server's reader thread after the accept.
                Assert.True(FormFixture.WaitFor(() => _fixture.Label("labelStatus") == "Connected(1)"));
                // The three bytes go out in one write, so the server is expected to see the single
                // message "rmb" and the form to turn it into a right click.
                phone.GetStream().Write(Encoding.UTF8.GetBytes("rmb"), 0, 3);
                _fixture.Expect(mark, "Mouse: RightButtonClick");
            }
            // Leaving the using closes the socket, so the server's read returns 0 and its reader
            // removes the user.
            Assert.True(FormFixture.WaitFor(() => _fixture.Label("labelStatus") == "Disconnected"));
        }

        [Fact]
        public void AdapterDisabledStopsTheServerAndEnabledStartsIt()
        {
            int mark = _fixture.Mark();
            // Lower-case "true" differs from the initial "True" as text, so the watcher raises an
            // event even though the adapter stays enabled; the printed value shows it was parsed
            // as True.
            File.WriteAllText(_fixture.AdapterFile, "true");
            _fixture.Expect(mark, "WMI: Bluetooth adapter NetEnabled = True");
            Assert.True(Accepts()); // Start while running keeps the one listener
            File.WriteAllText(_fixture.AdapterFile, "False");
            // Polled because the file is reread only at the watcher's interval, and the listener
            // stops only after that.
            Assert.True(FormFixture.WaitFor(() => !Accepts()));
            File.WriteAllText(_fixture.AdapterFile, "True");
            Assert.True(FormFixture.WaitFor(Accepts));
            // Each Accepts probe was counted for a moment, so the test waits for the label to
            // settle back.
            Assert.True(FormFixture.WaitFor(() => _fixture.Label("labelStatus") == "Disconnected"));
        }
    }
}
