// Stand-in for System.Management (WMI) off Windows, where Mono's throws NotImplementedException.
// It stands for one Bluetooth network adapter whose state is the text of the file that the environment
// variable MAGIC_GAMEPAD_BT_ADAPTER names: polled at the query's interval, a change of that text raises
// EventArrived with a TargetInstance whose NetEnabled is true when the text is "True" (in any case), else false,
// and null when the file is empty.
// With the variable unset it watches nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
            set { _properties[propertyName] = value; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            WithinInterval = withinInterval;
        }

        public TimeSpan WithinInterval { get; }
    }

    public class ManagementEventWatcher
    {
        public WqlEventQuery Query { get; set; }

        public event EventHandler<EventArrivedEventArgs> EventArrived;

        public void Start()
        {
            string path = Environment.GetEnvironmentVariable("MAGIC_GAMEPAD_BT_ADAPTER");
            if (string.IsNullOrEmpty(path))
                return;
            new Thread(() => Watch(path)) { IsBackground = true }.Start();
        }

        private void Watch(string path)
        {
            string state = File.ReadAllText(path).Trim();
            while (true)
            {
                Thread.Sleep(Query.WithinInterval);
                string now = File.ReadAllText(path).Trim();
                if (now == state)
                    continue;
                state = now;
                bool? netEnabled = now.Length == 0 ? (bool?)null : now.Equals("True", StringComparison.OrdinalIgnoreCase);
                Console.WriteLine($"WMI: Bluetooth adapter NetEnabled = {netEnabled?.ToString() ?? "null"}");
                var adapter = new ManagementBaseObject();
                adapter["NetEnabled"] = netEnabled;
                var newEvent = new ManagementBaseObject();
                newEvent["TargetInstance"] = adapter;
                EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = newEvent });
            }
        }
    }
}
