// Stand-in for the InTheHand.Net.Bluetooth package off Windows, where there is no Bluetooth radio (a device).
// The serial-port service listens on TCP 127.0.0.1:8790 instead, and a client is a TCP connection to it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothListener
    {
        public const int Port = 8790;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, Port);

        public BluetoothListener(Guid service)
        {
        }

        public void Start()
        {
            _listener.Start();
            Console.WriteLine($"Bluetooth: listening on {_listener.LocalEndpoint}");
        }

        public void Stop()
        {
            _listener.Stop();
            Console.WriteLine("Bluetooth: stopped");
        }

        public BluetoothClient AcceptBluetoothClient()
        {
            TcpClient client = _listener.AcceptTcpClient();
            Console.WriteLine($"Bluetooth: client {client.Client.RemoteEndPoint}");
            return new BluetoothClient(client);
        }
    }

    public class BluetoothClient
    {
        private readonly TcpClient _client;

        internal BluetoothClient(TcpClient client)
        {
            _client = client;
        }

        public Stream GetStream() => _client.GetStream();

        public void Close() => _client.Close();
    }
}
