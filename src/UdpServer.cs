/*
 * Listens on one port of every local IPv4 address. Start binds a UdpClient and starts a background
 * thread that blocks in Receive and raises MessageReceived on that thread, decoding each datagram
 * as UTF-8. Stop closes the socket, which makes the blocked Receive throw and ends the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Magic_Gamepad
{
    // Receives the phones' input messages: each datagram is one message, raised with its sender's endpoint.
    public class UdpServer
    {
        private readonly int _port;
        private UdpClient _udpClient;

        public event EventHandler<string> MessageReceived;

        public UdpServer(int port)
        {
            _port = port;
        }

        public void Start()
        {
            // Binding throws SocketException when the port is already taken, for instance by a
            // second Start without a Stop; in that case no thread starts.
            UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, _port));
            _udpClient = udpClient;
            // The socket is passed in, so the thread keeps reading the one it was started with
            // even after _udpClient is reset.
            new Thread(() => Receive(udpClient)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _udpClient?.Close();
            _udpClient = null;
        }

        private void Receive(UdpClient udpClient)
        {
            try
            {
                while (true)
                {
                    // Receive fills this with the datagram's source endpoint, which becomes the
                    // event's sender.
                    IPEndPoint sender = null;
                    byte[] data = udpClient.Receive(ref sender);
                    MessageReceived?.Invoke(sender, Encoding.UTF8.GetString(data));
                }
            }
            catch (SocketException)
            {
                // Stop closed the socket
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
