// Stand-in for the Nefarius.ViGEm.Client library off Windows: there is no ViGEmBus driver (a device) here.
// Each virtual Xbox 360 controller only writes to standard output what it is given, e.g. "Xbox360 2: LeftThumbX = -300".
using System;
using System.Collections.Generic;
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client
{
    /// <summary>
    /// The library's client throws VigemBusNotFoundException when the bus driver is missing; this
    /// one never throws, and Dispose releases nothing.
    /// </summary>
    public class ViGEmClient : IDisposable
    {
        private int _made;

        public IXbox360Controller CreateXbox360Controller()
        {
            return new Xbox360Controller(++_made);
        }

        public void Dispose()
        {
        }
    }
}

namespace Nefarius.ViGEm.Client.Exceptions
{
    public class VigemBusNotFoundException : Exception
    {
    }
}

namespace Nefarius.ViGEm.Client.Targets
{
    using Nefarius.ViGEm.Client.Targets.Xbox360;

    public interface IXbox360Controller
    {
        void Connect();
        void Disconnect();
        void SetAxisValue(Xbox360Axis axis, short value);
        void SetSliderValue(Xbox360Slider slider, byte value);
        void SetButtonState(Xbox360Button button, bool pressed);
    }

    internal class Xbox360Controller : IXbox360Controller
    {
        private readonly int _number;
        // What each axis, slider and button was last set to; a controller starts at rest (0, released).
        private readonly Dictionary<string, string> _state = new Dictionary<string, string>();

        public Xbox360Controller(int number)
        {
            _number = number;
        }

        public void Connect() => Console.WriteLine($"Xbox360 {_number}: Connect");
        public void Disconnect() => Console.WriteLine($"Xbox360 {_number}: Disconnect");
        public void SetAxisValue(Xbox360Axis axis, short value) => Set(axis.ToString(), value);
        public void SetSliderValue(Xbox360Slider slider, byte value) => Set(slider.ToString(), value);
        public void SetButtonState(Xbox360Button button, bool pressed) => Set(button.ToString(), pressed);

        /// <summary>
        /// Unlike the library, which submits a report on each set, this prints only values that
        /// differ from the last one set.
        /// </summary>
        private void Set(string name, object value)
        {
            string text = value.ToString();
            lock (_state)
            {
                if (!_state.TryGetValue(name, out string old))
                    old = value is bool ? "False" : "0";
                if (old == text)
                    return;
                _state[name] = text;
            }
            Console.WriteLine($"Xbox360 {_number}: {name} = {value}");
        }
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    public enum Xbox360Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }

    public enum Xbox360Slider { LeftTrigger, RightTrigger }

    public enum Xbox360Button { Up, Down, Left, Right, Start, Back, LeftThumb, RightThumb, LeftShoulder, RightShoulder, Guide, A, B, X, Y }
}
