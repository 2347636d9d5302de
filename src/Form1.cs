using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using System.Text.RegularExpressions;
using WindowsInput;
using WindowsInput.Native;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Management;
using System.Collections.Concurrent;

namespace Magic_Gamepad
{
    public class Form1 : Form
    {
        private ViGEmClient _client;
        private IXbox360Controller _xbox360Controller1;
        private IXbox360Controller _xbox360Controller2;
        private IXbox360Controller _xbox360Controller3;
        private IXbox360Controller _xbox360Controller4;
        private WebSocketServer _server;
        private UdpServer udpServer;
        private BluetoothServer bluetoothServer;
        private InputSimulator _inputSimulator;
        private IContainer components;
        private Label labelStatus;
        private Label labelIP;
        private int port = 8765;
        private int udpPort = 8766;
        /// <summary>
        /// Maps each message source (the event sender) to its own queue; guarded by queuesLock.
        /// </summary>
        private readonly Dictionary<object, ControllerQueue> controllerQueues = new Dictionary<object, ControllerQueue>();
        private readonly object queuesLock = new object();

        // Compile the regular expression once
        private static readonly Regex messagePattern = new Regex(@"Lstick: (-?\d+), (-?\d+) \| Rstick: (-?\d+), (-?\d+)\s*\|\s*Buttons:\s*\[(\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+), (\d+)\]", RegexOptions.Compiled);
        /// <summary>
        /// Per-sender message buffer. IsProcessing is read and written only under LockObj and is
        /// true while a worker task is draining Queue.
        /// </summary>
        private class ControllerQueue
        {
            public readonly ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();
            public readonly object LockObj = new object();
            public bool IsProcessing = false;
        }

        public Form1()
        {
            InitializeComponent();
            InitializeControllers();
            _inputSimulator = new InputSimulator();
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            FormClosing += Form1_FormClosing;
        }

        /// <summary>
        /// Stops every input source before disconnecting the virtual controllers. Fields are nulled
        /// so later handlers see the servers as gone.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stop WebSocket and UDP servers
            if (_server != null)
            {
                _server.Stop();
                _server = null;
            }

            if (udpServer != null)
            {
                udpServer.Stop();
                udpServer = null;
            }

            // Stop Bluetooth server
            if (bluetoothServer != null)
            {
                bluetoothServer.Stop();
                bluetoothServer = null;
            }

            DisposeViGEm();
        }

        /// <summary>
        /// Controllers are disconnected before the client that owns them is disposed. Exceptions
        /// are ignored so closing can continue.
        /// </summary>
        private void DisposeViGEm()
        {
            try
            {
                _xbox360Controller1?.Disconnect();
                _xbox360Controller2?.Disconnect();
                _xbox360Controller3?.Disconnect();
                _xbox360Controller4.Disconnect();
                _client?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts any failure to bind as "in use". That includes TCP on the first local IPv4
        /// address and on all interfaces, and UDP on all interfaces.
        /// </summary>
        private bool IsPortInUse(int port)
        {
            try
            {
                // Check TCP port
                TcpListener tcpListener = new TcpListener(GetLocalIPAddress(), port);
                tcpListener.Start();
                tcpListener.Stop();

                // Check if the port is available on other network interfaces as well
                TcpListener tcpListenerAny = new TcpListener(IPAddress.Any, port);
                tcpListenerAny.Start();
                tcpListenerAny.Stop();
            }
            catch (Exception)
            {
                return true;
            }

            try
            {
                // Check UDP port
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, port);
                using (UdpClient udpClient = new UdpClient())
                {
                    udpClient.Client.Bind(ipEndPoint);
                }

                // Check if the port is bound by other applications
                UdpClient udpCheck = new UdpClient(port);
                udpCheck.Close();
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only binds when both ports are free. Otherwise both are bumped together, so the UDP port
        /// stays one above the WebSocket port (8765/8766, then 8766/8767...), and the method
        /// retries.
        /// </summary>
        private void InitializeWebSocketServerWithUdp()
        {
            if (!IsPortInUse(port) && !IsPortInUse(udpPort))
            {
                udpServer = new UdpServer(udpPort);
                udpServer.MessageReceived += MessageReceived;
                _server = new WebSocketServer(IPAddress.Any, port);
                // Each WebSocket session gets its own behavior instance, all sharing the status
                // label.
                _server.AddWebSocketService("/", () => new MediaControllerBehavior(labelStatus));
                try
                {
                    _server.Start();
                    udpServer.Start();
                }
                catch (Exception)
                {
                    _server.Stop();
                    port = port + 1;
                    udpPort = udpPort + 1;
                    InitializeWebSocketServerWithUdp();
                }

                string localIP = GetLocalIPAddress().ToString();
                // Invoke is needed because this also runs from the network-change event on a
                // non-UI thread. It relies on the form handle existing, which holds once
                // Form1_Load has run.
                labelIP.Invoke(new Action(() =>
                {
                    labelIP.Text = localIP + ':' + port;
                }));
            }
            else
            {
                port = port + 1;
                udpPort = udpPort + 1;
                InitializeWebSocketServerWithUdp();
            }
        }

        /// <summary>
        /// Rebinds the servers after an address change. Exceptions are ignored, including when the
        /// servers were never created or were already stopped on close.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                _server.Stop();
                udpServer.Stop();
                InitializeWebSocketServerWithUdp();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of this host. Falls back to loopback when the DNS lookup
        /// fails or no IPv4 address exists.
        /// </summary>
        private IPAddress GetLocalIPAddress()
        {
            IPHostEntry host;
            try
            {
                host = Dns.GetHostEntry(Dns.GetHostName());
            }
            catch (SocketException)
            {
                return IPAddress.Loopback;
            }
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip;
                }
            }
            return IPAddress.Loopback;
        }

        private void InitializeControllers()
        {
            try
            {
                _client = new ViGEmClient();
                _xbox360Controller1 = _client.CreateXbox360Controller();
                TryConnectController(_xbox360Controller1, "Player 1");
                _xbox360Controller2 = _client.CreateXbox360Controller();
                TryConnectController(_xbox360Controller2, "Player 2");
                _xbox360Controller3 = _client.CreateXbox360Controller();
                TryConnectController(_xbox360Controller3, "Player 3");
                _xbox360Controller4 = _client.CreateXbox360Controller();
                TryConnectController(_xbox360Controller4, "Player 4");
            }
            catch (VigemBusNotFoundException)
            {
                MessageBox.Show("ViGEmBus not found. Please reinstall the the application or ViGEmBus driver and restart the application.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Retries only on Win32Exception, up to 3 attempts 1 s apart; this blocks the calling
        /// thread. Any other exception ends the attempts at once. A controller that never connects
        /// is left as is without notice.
        /// </summary>
        private void TryConnectController(IXbox360Controller controller, string playerName)
        {
            int retries = 0;
            bool connected = false;

            while (!connected && retries < 3)
            {
                try
                {
                    controller.Connect();
                    connected = true;
                }
                catch (Win32Exception)
                {
                    retries++;
                    Thread.Sleep(1000);
                }
                catch (Exception)
                {
                    break;
                }
            }

        }

        private void InitializeBtServer()
        {
            try
            {
                bluetoothServer = new BluetoothServer(labelStatus);
                bluetoothServer.MessageReceived += MessageReceived;
                bluetoothServer.Start();
            }
            catch(Exception) {}
        }

        /// <summary>
        /// Two 32-bit ints in declaration order, the layout GetCursorPos writes to.
        /// </summary>
        public struct Win32Point
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Static, so the set of connected WebSocket clients is shared by all sessions; guard every
        /// change with usersLock.
        /// </summary>
        public static readonly object usersLock = new object();
        public static HashSet<string> connectedUsers = new HashSet<string>();

        [DllImport("User32.dll")]
        private static extern bool SetCursorPos(int X, int Y);

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(ref Win32Point pt);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, UIntPtr dwExtraInfo);

        /// <summary>
        /// Messages are queued per sender object, so each WebSocket/UDP/Bluetooth source keeps its
        /// own order. A queue is created on a sender's first message and kept for the life of the
        /// form.
        /// </summary>
        private void MessageReceived(object sender, string message)
        {
            ControllerQueue controllerQueue;

            lock (queuesLock)
            {
                if (!controllerQueues.TryGetValue(sender, out controllerQueue))
                {
                    controllerQueue = new ControllerQueue();
                    controllerQueues[sender] = controllerQueue;
                }
            }

            // Enqueue the message into the appropriate controller's queue
            controllerQueue.Queue.Enqueue(message);

            // Attempt to process the queue
            ProcessControllerQueue(controllerQueue);
        }

        /// <summary>
        /// Starts at most one background worker per queue: the IsProcessing flag is tested and set
        /// under LockObj, so messages from one sender run strictly in arrival order while different
        /// senders run in parallel.
        /// </summary>
        private void ProcessControllerQueue(ControllerQueue controllerQueue)
        {
            lock (controllerQueue.LockObj)
            {
                if (controllerQueue.IsProcessing)
                    return;

                controllerQueue.IsProcessing = true;
            }

            // Run the processing task in the background
            Task.Run(() =>
            {
                // Each message's exceptions are swallowed so a bad message (for example an
                // int.Parse overflow) cannot stop the rest of the queue from draining.
                while (controllerQueue.Queue.TryDequeue(out string message))
                {
                    try
                    {
                        ExecuteMsg(message);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Reset the processing state
                lock (controllerQueue.LockObj)
                {
                    controllerQueue.IsProcessing = false;
                }

                // A message enqueued after the queue was found empty but before the reset was not processed yet
                if (!controllerQueue.Queue.IsEmpty)
                    ProcessControllerQueue(controllerQueue);
            });
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Create a WMI event watcher to monitor network adapter changes
            ManagementEventWatcher networkAdapterChangeWatcher = new ManagementEventWatcher();
            // WMI polls every 2 seconds for changes to network adapters whose name contains
            // "Bluetooth".
            WqlEventQuery networkAdapterChangeQuery = new WqlEventQuery("__InstanceModificationEvent", new TimeSpan(0, 0, 2), "TargetInstance ISA 'Win32_NetworkAdapter' AND TargetInstance.Name LIKE '%Bluetooth%'");
            networkAdapterChangeWatcher.EventArrived += BluetoothStatusChanged;
            networkAdapterChangeWatcher.Query = networkAdapterChangeQuery;
            // The watcher starts before the Bluetooth server exists. Events arriving before
            // InitializeBtServer find it null and are ignored.
            networkAdapterChangeWatcher.Start();
            InitializeBtServer();
            InitializeWebSocketServerWithUdp();
        }

        private void BluetoothStatusChanged(object sender, EventArrivedEventArgs e)
        {
            // NetEnabled true starts the Bluetooth server; false or missing stops it. This runs on
            // a WMI thread, not the UI thread.
            var propertyValue = ((ManagementBaseObject)e.NewEvent["TargetInstance"])["NetEnabled"];
            if (propertyValue != null && (bool)propertyValue)
            {
                if(bluetoothServer != null)
                {
                    bluetoothServer.Start();
                }
            }
            else
            {
                if(bluetoothServer != null) {
                    bluetoothServer.Stop();
                }
            }
        }

        private void ResetController(IXbox360Controller controller)
        {
            // Reset axes
            controller.SetAxisValue(Xbox360Axis.LeftThumbX, 0);
            controller.SetAxisValue(Xbox360Axis.LeftThumbY, 0);
            controller.SetAxisValue(Xbox360Axis.RightThumbX, 0);
            controller.SetAxisValue(Xbox360Axis.RightThumbY, 0);

            // Reset sliders
            controller.SetSliderValue(Xbox360Slider.LeftTrigger, 0);
            controller.SetSliderValue(Xbox360Slider.RightTrigger, 0);

            // Reset buttons
            controller.SetButtonState(Xbox360Button.A, false);
            controller.SetButtonState(Xbox360Button.B, false);
            controller.SetButtonState(Xbox360Button.X, false);
            controller.SetButtonState(Xbox360Button.Y, false);
            controller.SetButtonState(Xbox360Button.LeftShoulder, false);
            controller.SetButtonState(Xbox360Button.RightShoulder, false);
            controller.SetButtonState(Xbox360Button.LeftThumb, false);
            controller.SetButtonState(Xbox360Button.RightThumb, false);
            controller.SetButtonState(Xbox360Button.Up, false);
            controller.SetButtonState(Xbox360Button.Down, false);
            controller.SetButtonState(Xbox360Button.Left, false);
            controller.SetButtonState(Xbox360Button.Right, false);
        }

        // Convert a character to a key code
        public static VirtualKeyCode CharToVKey(char character)
        {
            switch (Char.ToUpper(character))
            {
                case 'A': return VirtualKeyCode.VK_A;
                case 'B': return VirtualKeyCode.VK_B;
                case 'C': return VirtualKeyCode.VK_C;
                case 'D': return VirtualKeyCode.VK_D;
                case 'E': return VirtualKeyCode.VK_E;
                case 'F': return VirtualKeyCode.VK_F;
                case 'G': return VirtualKeyCode.VK_G;
                case 'H': return VirtualKeyCode.VK_H;
                case 'I': return VirtualKeyCode.VK_I;
                case 'J': return VirtualKeyCode.VK_J;
                case 'K': return VirtualKeyCode.VK_K;
                case 'L': return VirtualKeyCode.VK_L;
                case 'M': return VirtualKeyCode.VK_M;
                case 'N': return VirtualKeyCode.VK_N;
                case 'O': return VirtualKeyCode.VK_O;
                case 'P': return VirtualKeyCode.VK_P;
                case 'Q': return VirtualKeyCode.VK_Q;
                case 'R': return VirtualKeyCode.VK_R;
                case 'S': return VirtualKeyCode.VK_S;
                case 'T': return VirtualKeyCode.VK_T;
                case 'U': return VirtualKeyCode.VK_U;
                case 'V': return VirtualKeyCode.VK_V;
                case 'W': return VirtualKeyCode.VK_W;
                case 'X': return VirtualKeyCode.VK_X;
                case 'Y': return VirtualKeyCode.VK_Y;
                case 'Z': return VirtualKeyCode.VK_Z;
                case '0': return VirtualKeyCode.VK_0;
                case '1': return VirtualKeyCode.VK_1;
                case '2': return VirtualKeyCode.VK_2;
                case '3': return VirtualKeyCode.VK_3;
                case '4': return VirtualKeyCode.VK_4;
                case '5': return VirtualKeyCode.VK_5;
                case '6': return VirtualKeyCode.VK_6;
                case '7': return VirtualKeyCode.VK_7;
                case '8': return VirtualKeyCode.VK_8;
                case '9': return VirtualKeyCode.VK_9;
                default: throw new ArgumentException("Character not supported");
            }
        }

        private void EmulateGamepad(IXbox360Controller controller, string message)
        {
            message = message.Trim();
            Match match = messagePattern.Match(message);
            // A message that does not match leaves the controller's last state unchanged.
            if (match.Success)
            {
                // The first number of each stick pair drives the Y axis and the second drives X.
                // Buttons are groups 5-8 (A, X, B, Y), triggers are groups 9-10, and the rest
                // follow in the order below.
                int lstickY = int.Parse(match.Groups[1].Value);
                int lstickX = int.Parse(match.Groups[2].Value);
                int rstickY = int.Parse(match.Groups[3].Value);
                int rstickX = int.Parse(match.Groups[4].Value);
                int Lt = int.Parse(match.Groups[9].Value);
                int Rt = int.Parse(match.Groups[10].Value);

                // The casts do not clamp: stick values should stay within -32768..32767 and
                // triggers within 0..255.
                controller.SetAxisValue(Xbox360Axis.LeftThumbY, (short)lstickY);
                controller.SetAxisValue(Xbox360Axis.LeftThumbX, (short)lstickX);
                controller.SetAxisValue(Xbox360Axis.RightThumbY, (short)rstickY);
                controller.SetAxisValue(Xbox360Axis.RightThumbX, (short)rstickX);
                controller.SetSliderValue(Xbox360Slider.LeftTrigger, (byte)Lt);
                controller.SetSliderValue(Xbox360Slider.RightTrigger, (byte)Rt);

                controller.SetButtonState(Xbox360Button.A, int.Parse(match.Groups[5].Value) != 0);
                controller.SetButtonState(Xbox360Button.X, int.Parse(match.Groups[6].Value) != 0);
                controller.SetButtonState(Xbox360Button.B, int.Parse(match.Groups[7].Value) != 0);
                controller.SetButtonState(Xbox360Button.Y, int.Parse(match.Groups[8].Value) != 0);
                controller.SetButtonState(Xbox360Button.LeftShoulder, int.Parse(match.Groups[11].Value) != 0);
                controller.SetButtonState(Xbox360Button.RightShoulder, int.Parse(match.Groups[12].Value) != 0);
                controller.SetButtonState(Xbox360Button.LeftThumb, int.Parse(match.Groups[13].Value) != 0);
                controller.SetButtonState(Xbox360Button.RightThumb, int.Parse(match.Groups[14].Value) != 0);
                controller.SetButtonState(Xbox360Button.Up, int.Parse(match.Groups[15].Value) != 0);
                controller.SetButtonState(Xbox360Button.Down, int.Parse(match.Groups[16].Value) != 0);
                controller.SetButtonState(Xbox360Button.Left, int.Parse(match.Groups[17].Value) != 0);
                controller.SetButtonState(Xbox360Button.Right, int.Parse(match.Groups[18].Value) != 0);
                controller.SetButtonState(Xbox360Button.Start, int.Parse(match.Groups[19].Value) != 0);
                controller.SetButtonState(Xbox360Button.Back, int.Parse(match.Groups[20].Value) != 0);
                controller.SetButtonState(Xbox360Button.Guide, int.Parse(match.Groups[21].Value) != 0);
            }
        }

        private void ExecuteMsg(string message)
        {
            // Match order matters: exact command strings first, then the "k3y" text prefix, then
            // "x,y" mouse moves, then "h/v,n" scrolls, then the "p1".."p4" gamepad prefixes. A
            // message matching none is ignored.
            switch (message)
            {
                case "enter_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.RETURN);
                    break;
                case "enter_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.RETURN);
                    break;
                case "tab_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.TAB);
                    break;
                case "tab_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.TAB);
                    break;
                case "left_arrow_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.LEFT);
                    break;
                case "left_arrow_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.LEFT);
                    break;
                case "right_arrow_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.RIGHT);
                    break;
                case "right_arrow_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.RIGHT);
                    break;
                case "backspace_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.BACK);
                    break;
                case "backspace_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.BACK);
                    break;
                case "ctrl_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.CONTROL);
                    break;
                case "ctrl_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.CONTROL);
                    break;
                case "alt_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.LMENU);
                    break;
                case "alt_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.LMENU);
                    break;
                case "delete_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.DELETE);
                    break;
                case "delete_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.DELETE);
                    break;
                case "win_up":
                    _inputSimulator.Keyboard.KeyUp(VirtualKeyCode.LWIN);
                    break;
                case "win_down":
                    _inputSimulator.Keyboard.KeyDown(VirtualKeyCode.LWIN);
                    break;
                case "down":
                    _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.VOLUME_DOWN);
                    break;
                case "up":
                    _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.VOLUME_UP);
                    break;
                case "play":
                    _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.MEDIA_PLAY_PAUSE);
                    break;
                case "lmb":
                    _inputSimulator.Mouse.LeftButtonClick();
                    break;
                case "rmb":
                    _inputSimulator.Mouse.RightButtonClick();
                    break;
                case "mousedown":
                    _inputSimulator.Mouse.LeftButtonDown();
                    break;
                case "mouseup":
                    _inputSimulator.Mouse.LeftButtonUp();
                    break;
                case "mmb":
                    // A middle-button down followed by up produces one middle click.
                    mouse_event(0x0020 /*MOUSEEVENTF_MIDDLEDOWN*/, 0, 0, 0, UIntPtr.Zero);
                    mouse_event(0x0040 /*MOUSEEVENTF_MIDDLEUP*/, 0, 0, 0, UIntPtr.Zero);
                    break;
                default:
                    if (message.StartsWith("k3y"))
                    {
                        string msg = message.Substring(3);
                        if (!String.IsNullOrEmpty(msg))
                        {
                            // Splits on both CR and LF and drops empty pieces, so "\r\n" counts as
                            // one break. Example: "k3yHello\r\nb" gives "Hello" typed, Enter, 'b'
                            // pressed, Enter. Enter follows every line whenever there is more than
                            // one.
                            string[] lines = msg.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string line in lines)
                            {
                                // Check if the line has more than one character or if it has only one character and it's uppercase
                                if (line.Length > 1 || (line.Length == 1 && Char.IsUpper(line[0])))
                                {
                                    _inputSimulator.Keyboard.TextEntry(line.Trim());
                                }
                                else if (line.Length == 1) // Only one character and it's not uppercase
                                {
                                    try
                                    {
                                        _inputSimulator.Keyboard.KeyPress(CharToVKey(line[0]));
                                    }
                                    catch (ArgumentException)
                                    {
                                        // No key of its own (a space or punctuation): type it
                                        _inputSimulator.Keyboard.TextEntry(line);
                                    }
                                }
                                if (lines.Length > 1)
                                {
                                    // Simulate pressing Enter (carriage return)
                                    _inputSimulator.Keyboard.KeyPress(VirtualKeyCode.RETURN);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (IsXYFormat(message))
                        {
                            ReadMouseMessage(message);
                        }
                        else if (IsScrollFormat(message))
                        {
                            int speed = 2;
                            ScrollMouseFromMessage(message, speed);
                        }
                        else if (message.StartsWith("p1"))
                        {
                            EmulateGamepad(_xbox360Controller1, message.Substring(2));
                        }
                        else if (message.StartsWith("p2"))
                        {
                            EmulateGamepad(_xbox360Controller2, message.Substring(2));
                        }
                        else if (message.StartsWith("p3"))
                        {
                            EmulateGamepad(_xbox360Controller3, message.Substring(2));
                        }
                        else if (message.StartsWith("p4"))
                        {
                            EmulateGamepad(_xbox360Controller4, message.Substring(2));
                        }
                    }
                    break;
            }
        }

        public static System.Drawing.Point GetMousePosition()
        {
            Win32Point w32Mouse = new Win32Point();
            GetCursorPos(ref w32Mouse);
            return new System.Drawing.Point(w32Mouse.X, w32Mouse.Y);
        }

        /// <summary>
        /// Moves the cursor by the delta times sensitivity. From (100, 100), "5,-3" at 2.0 gives
        /// (110, 94). Only the low side is clamped to 0.
        /// </summary>
        private void moveRelatively(int relativeX, int relativeY, float sensitivity)
        {
            System.Drawing.Point currentLocation = GetMousePosition();
            double x = currentLocation.X;
            double y = currentLocation.Y;
            int newX = (int)(x + sensitivity * relativeX); // Here to resize the move area
            int newY = (int)(y + sensitivity * relativeY); // Here to resize the move area
            newX = (newX < 0 ? 0 : newX);
            newY = (newY < 0 ? 0 : newY);
            SetCursorPos(newX, newY);
        }

        private void ReadMouseMessage(String message)
        {
            // Reached only after IsXYFormat has matched, so both parts parse as integers.
            string[] values = message.Split(',');
            if (values.Length >= 2)
            {
                int xValue = int.Parse(values[0].Trim());
                int yValue = int.Parse(values[1].Trim());
                moveRelatively(xValue, yValue, 2.0f);
            }
        }

        private void ScrollMouseFromMessage(string message, int speed)
        {
            string[] values = message.Split(',');
            // Worked example: "v, 14" gives 14 * 2 = 28, then 28 / 9 = 3 wheel units. Integer
            // division truncates toward zero, so "v, 4" (8 / 9) scrolls nothing.
            int scroll = int.Parse(values[1].Trim()) * speed;
            if (values[0] == "v")
            {
                _inputSimulator.Mouse.VerticalScroll(scroll / 9);
            }
            else if (values[0] == "h")
            {
                _inputSimulator.Mouse.HorizontalScroll(scroll / 9);
            }
        }

        /// <summary>
        /// The whole message must be two signed integers separated by a comma, with optional
        /// spaces, e.g. " 12, -7 ".
        /// </summary>
        private bool IsXYFormat(string message)
        {
            Regex xyRegex = new Regex(@"^\s*-?\d+\s*,\s*-?\d+\s*$");
            return xyRegex.IsMatch(message);
        }

        /// <summary>
        /// Must start with 'h' or 'v' followed directly by a comma, then a signed integer, e.g. "v,
        /// -3".
        /// </summary>
        private bool IsScrollFormat(string message)
        {
            Regex scrollRegex = new Regex(@"^[hv],\s*-?\d+\s*$");
            return scrollRegex.IsMatch(message);
        }

        /// <summary>
        /// Only designer components are released here; servers and controllers are shut down in
        /// Form1_FormClosing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelIP = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelStatus
            // 
            this.labelStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatus.Location = new System.Drawing.Point(0, 0);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(800, 450);
            this.labelStatus.TabIndex = 0;
            this.labelStatus.Text = "Disconnected";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelIP
            // 
            this.labelIP.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelIP.Location = new System.Drawing.Point(200, 400);
            this.labelIP.Name = "labelIPAddress";
            this.labelIP.Size = new System.Drawing.Size(400, 50);
            this.labelIP.TabIndex = 1;
            this.labelIP.Text = "IP Address: Not Available";
            this.labelIP.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.MaximizeBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.labelIP);
            this.Controls.Add(this.labelStatus);
            this.ForeColor = System.Drawing.Color.Black;
            this.Icon = Magic_Gamepad.Properties.Resources.icon;
            this.Name = "Form1";
            this.Text = "MagicGamepad";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    internal class MediaControllerBehavior : WebSocketBehavior
    {
        private Label _label;
        private string _userKey;

        public MediaControllerBehavior(Label label)
        {
            _label = label;
        }

        protected override void OnOpen()
        {
            // The remote "address:port" string is the user key, so two sessions from the same
            // endpoint count once.
            _userKey = Context.UserEndPoint.ToString();
            lock (Form1.usersLock)
            {
                Form1.connectedUsers.Add(_userKey);
            }

            _label.Invoke(new Action(() =>
            {
                // The count is read on the UI thread outside usersLock, so it may already reflect
                // a later open or close.
                _label.Text = $"Connected({Form1.connectedUsers.Count})";
            }));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (Form1.usersLock)
            {
                if (Form1.connectedUsers.Contains(_userKey))
                {
                    Form1.connectedUsers.Remove(_userKey);
                }
            }
            _label.Invoke(new Action(() =>
            {
                if(Form1.connectedUsers.Count == 0)
                {
                    _label.Text = "Disconnected";
                }
                else
                {
                    _label.Text = $"Connected({Form1.connectedUsers.Count})";
                }
            }));
        }
    }
}
