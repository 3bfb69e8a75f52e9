// Stand-in for SharpDX.DirectInput and for the DirectInput devices plugged into this machine:
// tests and runs plug, unplug and drive them through DirectInput.Plug, Unplug and Send.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpDX.DirectInput
{
    public enum DeviceType
    {
        Device = 17,
        Mouse = 18,
        Keyboard = 19,
        Joystick = 20,
        Gamepad = 21,
    }

    [Flags]
    public enum CooperativeLevel
    {
        Exclusive = 1,
        NonExclusive = 2,
        Foreground = 4,
        Background = 8,
    }

    /// <summary>
    /// DIJOYSTATE2 byte offsets.
    /// </summary>
    public enum JoystickOffset
    {
        X = 0,
        Y = 4,
        Z = 8,
        RotationX = 12,
        RotationY = 16,
        RotationZ = 20,
        PointOfViewControllers0 = 32,
        PointOfViewControllers1 = 36,
        PointOfViewControllers2 = 40,
        PointOfViewControllers3 = 44,
        Buttons0 = 48, Buttons1, Buttons2, Buttons3, Buttons4, Buttons5, Buttons6, Buttons7,
        Buttons8, Buttons9, Buttons10, Buttons11, Buttons12, Buttons13, Buttons14,
    }

    public enum MouseOffset
    {
        X = 0,
        Y = 4,
        Z = 8,
        Buttons0 = 12, Buttons1, Buttons2, Buttons3, Buttons4, Buttons5, Buttons6, Buttons7,
    }

    /// <summary>
    /// DirectInput scan codes; a key is sent and read as its number.
    /// </summary>
    public enum Key
    {
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string InstanceName { get; set; }
        public Guid ProductGuid { get; set; }
        public DeviceType Type { get; set; }
    }

    public class DirectInput
    {
        private static readonly List<DeviceInstance> Plugged = new List<DeviceInstance>();
        private static readonly List<Device> Opened = new List<Device>();

        public IList<DeviceInstance> GetDevices()
        {
            lock (Plugged)
            {
                return Plugged.ToList();
            }
        }

        public static void Plug(DeviceInstance instance)
        {
            lock (Plugged)
            {
                Plugged.Add(instance);
            }
        }

        public static void Unplug(Guid instanceGuid)
        {
            lock (Plugged)
            {
                Plugged.RemoveAll(i => i.InstanceGuid == instanceGuid);
            }
        }

        /// <summary>
        /// Queues one update on each acquired device object that reads this hardware.
        /// </summary>
        public static void Send(Guid instanceGuid, int offset, int value)
        {
            lock (Plugged)
            {
                var instance = Plugged.First(i => i.InstanceGuid == instanceGuid);
                foreach (var device in Opened.Where(d => d.Acquired && d.Reads(instance)))
                {
                    device.Queue(offset, value);
                }
            }
        }

        internal static DeviceInstance Find(Guid instanceGuid)
        {
            lock (Plugged)
            {
                return Plugged.FirstOrDefault(i => i.InstanceGuid == instanceGuid);
            }
        }

        internal static bool IsPlugged(Device device)
        {
            lock (Plugged)
            {
                return Plugged.Any(device.Reads);
            }
        }

        internal static void Open(Device device)
        {
            lock (Plugged)
            {
                Opened.Add(device);
            }
        }
    }

    public class DeviceProperties
    {
        private readonly int _productIdentity;

        internal DeviceProperties(Guid productGuid)
        {
            // DirectInput's product GUID starts with (ProductId << 16) | VendorId.
            _productIdentity = BitConverter.ToInt32(productGuid.ToByteArray(), 0);
        }

        /// <summary>
        /// BufferSize is a plain stored value that changes nothing here, and the update queue has
        /// no limit; in SharpDX, setting it sets the size of the device's DirectInput input buffer.
        /// </summary>
        public int BufferSize { get; set; }

        /// <summary>
        /// VendorId and ProductId are split out of the product GUID given at construction, and
        /// Keyboard and Mouse pass an empty GUID; SharpDX reads them as a device property from
        /// DirectInput.
        /// </summary>
        public int VendorId => _productIdentity & 0xFFFF;

        public int ProductId => (_productIdentity >> 16) & 0xFFFF;
    }

    public abstract class Device
    {
        private readonly Queue<KeyValuePair<int, int>> _buffer = new Queue<KeyValuePair<int, int>>();

        protected Device(Guid productGuid)
        {
            Properties = new DeviceProperties(productGuid);
            DirectInput.Open(this);
        }

        public DeviceProperties Properties { get; }

        internal bool Acquired { get; private set; }

        internal abstract bool Reads(DeviceInstance instance);

        /// <summary>
        /// Does nothing here, so any window handle and level are accepted; SharpDX passes them to
        /// DirectInput, which can reject them.
        /// </summary>
        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level)
        {
        }

        public void Acquire()
        {
            CheckPlugged();
            Acquired = true;
        }

        public void Unacquire()
        {
            Acquired = false;
        }

        /// <summary>
        /// Reads no hardware here, because updates arrive only through Send; it only throws the
        /// input-lost error once the instance is unplugged.
        /// </summary>
        public void Poll()
        {
            CheckPlugged();
        }

        internal void Queue(int offset, int value)
        {
            lock (_buffer)
            {
                _buffer.Enqueue(new KeyValuePair<int, int>(offset, value));
            }
        }

        protected T[] TakeBuffered<T>(Func<int, int, T> update)
        {
            lock (_buffer)
            {
                var updates = _buffer.Select(u => update(u.Key, u.Value)).ToArray();
                _buffer.Clear();
                return updates;
            }
        }

        private void CheckPlugged()
        {
            if (!DirectInput.IsPlugged(this))
            {
                throw new SharpDXException(new ResultDescriptor(unchecked((int)0x8007001E), "SharpDX.DirectInput",
                    "DIERR_INPUTLOST", "InputLost", "Access to the input device has been lost."));
            }
        }
    }

    public struct JoystickUpdate
    {
        public JoystickOffset Offset { get; set; }
        public int Value { get; set; }
    }

    public struct KeyboardUpdate
    {
        public Key Key { get; set; }
        public bool IsPressed { get; set; }
    }

    public struct MouseUpdate
    {
        public MouseOffset Offset { get; set; }
        public int Value { get; set; }
        public bool IsButton { get; set; }
    }

    public class Joystick : Device
    {
        private readonly Guid _instanceGuid;

        public Joystick(DirectInput directInput, Guid instanceGuid)
            : base(DirectInput.Find(instanceGuid)?.ProductGuid ?? Guid.Empty)
        {
            _instanceGuid = instanceGuid;
        }

        internal override bool Reads(DeviceInstance instance) => instance.InstanceGuid == _instanceGuid;

        public JoystickUpdate[] GetBufferedData() =>
            TakeBuffered((offset, value) => new JoystickUpdate { Offset = (JoystickOffset)offset, Value = value });
    }

    public class Keyboard : Device
    {
        public Keyboard(DirectInput directInput) : base(Guid.Empty)
        {
        }

        internal override bool Reads(DeviceInstance instance) => instance.Type == DeviceType.Keyboard;

        public KeyboardUpdate[] GetBufferedData() =>
            TakeBuffered((offset, value) => new KeyboardUpdate { Key = (Key)offset, IsPressed = (value & 0x80) != 0 });
    }

    public class Mouse : Device
    {
        public Mouse(DirectInput directInput) : base(Guid.Empty)
        {
        }

        internal override bool Reads(DeviceInstance instance) => instance.Type == DeviceType.Mouse;

        public MouseUpdate[] GetBufferedData() =>
            TakeBuffered((offset, value) => new MouseUpdate
            {
                Offset = (MouseOffset)offset,
                Value = value,
                IsButton = offset >= (int)MouseOffset.Buttons0,
            });
    }
}
