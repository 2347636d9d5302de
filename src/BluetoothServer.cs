/*
 * Serves phones through a Bluetooth serial-port listener on background threads: Start creates a
 * listener unless one is running and starts an accept thread, which starts one reader thread per
 * client. Readers raise MessageReceived on their own thread. On connect and disconnect they add or
 * remove a per-connection key in Form1.connectedUsers and show the count on the label. Stop closes
 * the listener and the tracked clients, which is how the accept loop and the readers come to an
 * end. _listener and _clients are shared by all these threads, so each access takes _lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace Magic_Gamepad
{
    // Accepts phones over Bluetooth (serial-port service): each read from a phone is one message, raised with that phone's client.
    public class BluetoothServer
    {
        /// <summary>
        /// Written from reader threads only through Invoke, so the label must belong to a form
        /// whose handle exists.
        /// </summary>
        private readonly Label _label;
        /// <summary>
        /// Guards _listener and _clients, which the thread calling Start and Stop, the accept
        /// thread and every reader thread all touch.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Kept so Stop can close open clients; each reader removes its own client when it ends.
        /// </summary>
        private readonly List<BluetoothClient> _clients = new List<BluetoothClient>();
        /// <summary>
        /// Null while stopped; Start checks it to avoid opening a second listener.
        /// </summary>
        private BluetoothListener _listener;

        /// <summary>
        /// Raised on a reader thread with the BluetoothClient as sender, so a handler that touches
        /// controls must marshal to the UI thread itself.
        /// </summary>
        public event EventHandler<string> MessageReceived;

        public BluetoothServer(Label label)
        {
            _label = label;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_listener != null)
                    return;
                BluetoothListener listener = new BluetoothListener(BluetoothService.SerialPort);
                listener.Start();
                // Assigned only after listener.Start succeeds, so if starting throws, _listener
                // stays null and a later Start can try again.
                _listener = listener;
                // The thread gets this listener instead of reading _listener, so after a Stop and
                // a new Start the old accept loop cannot pick up the new listener.
                new Thread(() => AcceptClients(listener)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                try
                {
                    _listener?.Stop();
                    _clients.ForEach(client => client.Close());
                }
                catch (Exception)
                {
                }
                // Reset even when closing threw, so the next Start always creates a fresh
                // listener.
                _listener = null;
                // Readers that end after this find their client already gone; List.Remove then
                // just returns false.
                _clients.Clear();
            }
        }

        private void AcceptClients(BluetoothListener listener)
        {
            try
            {
                while (true)
                {
                    // Blocks until a phone connects.
                    BluetoothClient client = listener.AcceptBluetoothClient();
                    lock (_lock)
                    {
                        // Added before its reader starts, so Stop can close the client even if the
                        // reader has not run yet.
                        _clients.Add(client);
                    }
                    new Thread(() => ReadClient(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stop closed the listener
            }
        }

        private void ReadClient(BluetoothClient client)
        {
            // A fresh key per connection, so two phones, or one phone reconnecting, never share an
            // entry in connectedUsers; UpdateStatus adds and later removes exactly this key.
            string userKey = "Bluetooth " + Guid.NewGuid();
            try
            {
                // Counted before the first read, so the label shows the phone as soon as it
                // connects, not when it first sends.
                UpdateStatus(userKey, true);
                var stream = client.GetStream();
                // A message is at most 4096 bytes; a longer write from the phone arrives as
                // several messages.
                byte[] buffer = new byte[4096];
                int read;
                // Read returns 0 when the phone closes its side, which ends the loop normally; a
                // broken link or Stop closing the client throws instead, and both paths reach the
                // cleanup below.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    MessageReceived?.Invoke(client, Encoding.UTF8.GetString(buffer, 0, read));
                }
            }
            catch (Exception)
            {
            }
            lock (_lock)
            {
                // Removed under the lock so that Stop never closes or clears the list while it is
                // changing.
                _clients.Remove(client);
            }
            try
            {
                client.Close();
                UpdateStatus(userKey, false);
            }
            catch (Exception)
            {
                // the window is gone
            }
        }

        /// <summary>
        /// Changes the shared collection and reads its count under one lock, then shows the result
        /// on the UI thread; e.g. with two phones connected and one leaving, count is 1 and the
        /// label reads "Connected(1)", and when the last one leaves it reads "Disconnected".
        /// </summary>
        private void UpdateStatus(string userKey, bool connected)
        {
            int count;
            lock (Form1.usersLock)
            {
                if (connected)
                    Form1.connectedUsers.Add(userKey);
                else
                    Form1.connectedUsers.Remove(userKey);
                count = Form1.connectedUsers.Count;
            }
            // Invoke blocks this thread until the UI thread has set the text; the count was
            // captured above, so the UI thread never reads the shared collection.
            _label.Invoke(new Action(() =>
            {
                _label.Text = count == 0 ? "Disconnected" : $"Connected({count})";
            }));
        }
    }
}
