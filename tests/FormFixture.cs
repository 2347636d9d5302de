/*
 * Starts Form1 once, on its own STA thread with a message loop. Before that it points the WMI
 * watcher at a temp file reading True and redirects standard output into an in-memory buffer. A
 * test takes a Mark of the buffer length, acts, then calls Expect to compare the input lines
 * printed since that mark. Label reads a control's text through Invoke, and WaitFor polls a
 * condition for up to ten seconds. Dispose closes the form on its own thread, waits for the loop
 * to end, then releases the held port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Magic_Gamepad;
using Xunit;

namespace Magic_Gamepad.Tests
{
    // The one running Form1 that all tests share (it holds fixed ports), started as Program starts it,
    // with port 8765 held so that it falls back to 8766 (WebSocket) and 8767 (UDP).
    public class FormFixture : IDisposable
    {
        public const int WebSocketPort = 8766;
        public const int UdpPort = 8767;
        /// <summary>
        /// Must equal the port that InTheHand's BluetoothListener binds on loopback.
        /// </summary>
        public const int BluetoothPort = 8790;
        public readonly string AdapterFile = Path.GetTempFileName();
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console;
        private readonly TcpListener _held = new TcpListener(IPAddress.Any, 8765);
        private readonly Thread _thread;

        public Form1 Form { get; private set; }

        public FormFixture()
        {
            // Written before the form exists, so the watcher's starting state is True and only a
            // later change by a test raises an event.
            File.WriteAllText(AdapterFile, "True");
            Environment.SetEnvironmentVariable("MAGIC_GAMEPAD_BT_ADAPTER", AdapterFile);
            // Synchronized so the form's threads can print at the same time; Mark and Expect lock
            // the same writer while reading the buffer.
            _console = TextWriter.Synchronized(_output);
            Console.SetOut(_console);
            // Must start before the form is created, or the form could take 8765 itself.
            _held.Start();
            var shown = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                Form = new Form1();
                // The wait is for Shown, not just construction, so the constructor returns only
                // once the form's handle exists and Invoke from tests works.
                Form.Shown += (sender, e) => shown.Set();
                Application.Run(Form);
            });
            // A WinForms message loop needs an STA thread, as [STAThread] gives the real program.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "the form did not show");
        }

        public string Label(string name)
        {
            // Looks the control up by name among the form's top-level controls and reads Text on
            // the UI thread; an unknown name gives null from Controls[name], and the call then
            // throws.
            return (string)Form.Invoke(new Func<string>(() => Form.Controls[name].Text));
        }

        /// <summary>
        /// Checks the condition every 50 ms and returns false once more than ten seconds have
        /// passed, so a failing wait costs about ten seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(10))
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public int Mark()
        {
            lock (_console)
            {
                // The length of everything printed so far; Expect looks only at the text after
                // this index.
                return _output.GetStringBuilder().Length;
            }
        }

        // The stand-ins' lines since mark, once there are as many as expected, must be the expected ones.
        public void Expect(int mark, params string[] expected)
        {
            string[] lines = null;
            // The result of WaitFor is ignored: after a timeout the fewer lines found are still
            // compared, so the failed assert shows what did arrive.
            WaitFor(() =>
            {
                lock (_console)
                {
                    // Splitting on both \n and \r with empty entries dropped handles either line
                    // ending, and only lines with the input, controller and WMI prefixes count;
                    // e.g. with two expected lines and three matching ones, the wait ends at once
                    // and Equal fails.
                    lines = _output.ToString().Substring(mark).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(line => line.StartsWith("Keyboard:") || line.StartsWith("Mouse:") || line.StartsWith("Xbox360") || line.StartsWith("WMI:")).ToArray();
                }
                return lines.Length >= expected.Length;
            });
            Assert.Equal(expected, lines);
        }

        public void Dispose()
        {
            // Close must run on the UI thread; it ends Application.Run, which lets Join return.
            Form.Invoke(new Action(Form.Close));
            _thread.Join();
            _held.Stop();
        }
    }

    /// <summary>
    /// Binds the name "form" to one shared FormFixture, so every class marked with it gets the same
    /// instance and their tests do not run in parallel.
    /// </summary>
    [CollectionDefinition("form")]
    public class FormCollection : ICollectionFixture<FormFixture>
    {
    }
}
