/*
 * Wraps one XInput controller slot as an input device with vibration. PollInternal reads the
 * controller state and, when given an output and the packet number has changed, writes buttons,
 * sticks and triggers into InputStates. Called without an output, it only reports whether the
 * controller answers, which XInputSource uses to detect connections. Poll marks the device
 * disconnected and tells XInputSource when a read fails, and SetMotorSpeed keeps both motor speeds
 * in one Vibration value that it sends on each change.
 */
using SharpDX.XInput;

namespace DalriNo.xinput
{
    using Flag = SharpDX.XInput.GamepadButtonFlags;

    internal class XInputDevice : GenericDevice, IInputSource, IMotorOutputSource, IOutputSource
    {
        private readonly XInputSource _manager;
        private readonly int _id;
        private readonly Controller _device;
        private Vibration _vibration;
        private State _stateOld;
        private State _state;
        private bool _connected;

        /// <summary>
        /// Paired by index with _keycodes; both arrays must keep the same length and order, since
        /// PollInternal indexes _keycodes by this array's length. Back maps to BTN_SELECT.
        /// </summary>
        private static readonly Flag[] _bitmapButtonFlags = new Flag[]
        {
            Flag.A, Flag.B, Flag.X, Flag.Y,
            Flag.DPadUp, Flag.DPadDown, Flag.DPadLeft, Flag.DPadRight,
            Flag.LeftThumb, Flag.RightThumb, Flag.LeftShoulder, Flag.RightShoulder,
            Flag.Start, Flag.Back
        };

        private static readonly int[] _keycodes = new int[]
        {
            InputStates.BTN_A, InputStates.BTN_B, InputStates.BTN_X, InputStates.BTN_Y, //
            InputStates.BTN_DPAD_UP, InputStates.BTN_DPAD_DOWN, InputStates.BTN_DPAD_LEFT, InputStates.BTN_DPAD_RIGHT, //
            InputStates.BTN_L3, InputStates.BTN_R3, InputStates.BTN_L1, InputStates.BTN_R1, //
            InputStates.BTN_START, InputStates.BTN_SELECT
        };

        public XInputDevice(XInputSource mgr, int id) : base(Feature.Key | Feature.Joystick | Feature.Motor)
        {
            Name = "XBox Controller " + (id + 1);
            _manager = mgr;
            _id = id;
            _device = new Controller((UserIndex)id);
            this._vibration = new Vibration();
        }

        internal override void Init()
        {
            _connected = true;
            // Resetting the last packet number lets the next poll write a full state, unless the
            // controller's packet number is itself 0.
            _stateOld.PacketNumber = 0;
        }

        internal override bool Acquire()
        {
            return true;
        }

        internal override bool Unacquire()
        {
            return true;
        }

        public bool PollInternal(InputStates output = null)
        {
            if (_device.GetState(out _state))
            {
                // An unchanged packet number means no new input, so nothing is rewritten; calls
                // without an output leave _stateOld alone so they do not hide the next change.
                if (output != null && _stateOld.PacketNumber != _state.PacketNumber)
                {
                    _stateOld = _state;

                    for (int i = 0; i < _bitmapButtonFlags.Length; i++)
                    {
                        output.SetKey(_keycodes[i], (_state.Gamepad.Buttons & _bitmapButtonFlags[i]) != 0);
                    }

                    output.SetAxis(InputStates.AXIS_X, GetAxisValue(_state.Gamepad.LeftThumbX));
                    // The Y axes are negated, so pushing a stick up gives a negative value.
                    output.SetAxis(InputStates.AXIS_Y, -GetAxisValue(_state.Gamepad.LeftThumbY));
                    output.SetAxis(InputStates.AXIS_Z, GetAxisValue(_state.Gamepad.RightThumbX));
                    output.SetAxis(InputStates.AXIS_RZ, -GetAxisValue(_state.Gamepad.RightThumbY));

                    var f = _state.Gamepad.LeftTrigger / 255.0f;
                    output.SetAxis(InputStates.AXIS_L2, f);
                    // The trigger button counts as pressed only near full travel: raw 253 gives
                    // 0.992 and presses, while 252 gives 0.988 and does not.
                    output.SetKey(InputStates.BTN_L2, f > 0.99f);

                    f = _state.Gamepad.RightTrigger / 255.0f;
                    output.SetAxis(InputStates.AXIS_R2, f);
                    output.SetKey(InputStates.BTN_R2, f > 0.99f);
                }

                return true;
            }

            return false;
        }

        public void Poll(InputStates output)
        {
            if (!_connected)
            {
                return;
            }

            if (!PollInternal(output))
            {
                // _connected stays false until Init runs again, so later Poll calls return at once
                // and the source is told only once per disconnect.
                _connected = false;
                _manager.DeviceDisconnected(_id);
            }
        }

        public void GenerateEvents(int id, EventFlinger eventFlinger)
        {
        }

        /// <summary>
        /// Divides by 32767 or 32768 so both ends of the short range reach exactly 1 and -1; for
        /// example, -16384 gives -0.5.
        /// </summary>
        private static float GetAxisValue(short v)
        {
            return v >= 0 ? (v / 32767.0f) : (v / 32768.0f);
        }

        public bool SetMotorSpeed(Feedback.Motor motor, float v)
        {
            // v is scaled from 0..1 to the ushort range and truncated, so 0.5 gives 32767. Setting
            // one motor keeps the other's last speed, since the whole stored Vibration is sent.
            ushort s = (ushort)(v * ushort.MaxValue);
            switch (motor)
            {
                case Feedback.Motor.Left:
                    _vibration.LeftMotorSpeed = s;
                    break;
                case Feedback.Motor.Right:
                    _vibration.RightMotorSpeed = s;
                    break;
                case Feedback.Motor.All:
                    _vibration.LeftMotorSpeed = s;
                    _vibration.RightMotorSpeed = s;
                    break;
                // An unknown motor returns false without sending anything to the controller.
                default:
                    return false;
            }

            try
            {
                _device.SetVibration(_vibration);
            }
            catch (System.Exception e)
            {
                NDebug.WriteLine(e);
                return false;
            }

            return true;
        }
    }
}
