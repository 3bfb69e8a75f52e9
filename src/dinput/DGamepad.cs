/*
 * Reads a DirectInput joystick as a gamepad and turns its buffered events into InputStates axes
 * and buttons. A static table holds three maps from offsets to codes. Init opens the device, sets
 * its buffer and picks one map from the product and vendor IDs. PostPoll runs after the base
 * class's Poll and walks the buffered updates: hat updates become the four D-pad buttons, offsets
 * up to RotationZ become axes scaled by GetAxisValue, and later offsets become buttons. Offsets
 * missing from the chosen map are ignored.
 */
using System.Collections.Generic;
using SharpDX.DirectInput;

namespace DalriNo.dinput
{
    class DGamepad : DInputDeviceBase<Joystick>
    {
        // not sure whether xbox/ds controller mode self-identify correctly,
        // so I add some code specifically to detect them.
        // however, it's possible to configure an xbox controller in SDL's switch emulation layer to be detected as DS3...
        private static readonly Dictionary<JoystickOffset, int>[] KeyMap;

        /// <summary>
        /// Runs once before the class is first used, so every map is filled before any Init can
        /// select one.
        /// </summary>
        static DGamepad()
        {
            KeyMap = new Dictionary<JoystickOffset, int>[3];
            for (var i = 0; i < KeyMap.Length; i++)
            {
                KeyMap[i] = new Dictionary<JoystickOffset, int>();
            }

            KeyMap[0][JoystickOffset.X] = InputStates.AXIS_X;
            KeyMap[0][JoystickOffset.Y] = InputStates.AXIS_Y;
            KeyMap[0][JoystickOffset.RotationX] = InputStates.AXIS_Z;
            KeyMap[0][JoystickOffset.RotationY] = InputStates.AXIS_RZ;
            KeyMap[0][JoystickOffset.Buttons0] = InputStates.BTN_A;
            KeyMap[0][JoystickOffset.Buttons1] = InputStates.BTN_B;
            KeyMap[0][JoystickOffset.Buttons2] = InputStates.BTN_X;
            KeyMap[0][JoystickOffset.Buttons3] = InputStates.BTN_Y;
            KeyMap[0][JoystickOffset.Buttons4] = InputStates.BTN_L1;
            KeyMap[0][JoystickOffset.Buttons5] = InputStates.BTN_R1;
            KeyMap[0][JoystickOffset.Buttons6] = InputStates.BTN_SELECT;
            KeyMap[0][JoystickOffset.Buttons7] = InputStates.BTN_START;
            KeyMap[0][JoystickOffset.Buttons8] = InputStates.BTN_L3;
            KeyMap[0][JoystickOffset.Buttons9] = InputStates.BTN_R3;

            // Map 1 is also the fallback for any device whose IDs Init does not match, so changes
            // here affect those controllers too.
            KeyMap[1][JoystickOffset.X] = InputStates.AXIS_X;
            KeyMap[1][JoystickOffset.Y] = InputStates.AXIS_Y;
            KeyMap[1][JoystickOffset.Z] = InputStates.AXIS_Z;
            KeyMap[1][JoystickOffset.RotationZ] = InputStates.AXIS_RZ;
            KeyMap[1][JoystickOffset.Buttons0] = InputStates.BTN_Y;
            KeyMap[1][JoystickOffset.Buttons1] = InputStates.BTN_B;
            KeyMap[1][JoystickOffset.Buttons2] = InputStates.BTN_A;
            KeyMap[1][JoystickOffset.Buttons3] = InputStates.BTN_X;
            KeyMap[1][JoystickOffset.Buttons4] = InputStates.BTN_L1;
            KeyMap[1][JoystickOffset.Buttons5] = InputStates.BTN_R1;
            KeyMap[1][JoystickOffset.Buttons6] = InputStates.BTN_L2;
            KeyMap[1][JoystickOffset.Buttons7] = InputStates.BTN_R2;
            KeyMap[1][JoystickOffset.Buttons8] = InputStates.BTN_SELECT;
            KeyMap[1][JoystickOffset.Buttons9] = InputStates.BTN_START;
            KeyMap[1][JoystickOffset.Buttons10] = InputStates.BTN_L3;
            KeyMap[1][JoystickOffset.Buttons11] = InputStates.BTN_R3;

            KeyMap[2][JoystickOffset.X] = InputStates.AXIS_X;
            KeyMap[2][JoystickOffset.Y] = InputStates.AXIS_Y;
            KeyMap[2][JoystickOffset.Z] = InputStates.AXIS_Z;
            KeyMap[2][JoystickOffset.RotationZ] = InputStates.AXIS_RZ;
            KeyMap[2][JoystickOffset.Buttons0] = InputStates.BTN_A;
            KeyMap[2][JoystickOffset.Buttons1] = InputStates.BTN_B;
            KeyMap[2][JoystickOffset.Buttons3] = InputStates.BTN_X;
            KeyMap[2][JoystickOffset.Buttons4] = InputStates.BTN_Y;
            KeyMap[2][JoystickOffset.Buttons6] = InputStates.BTN_L1;
            KeyMap[2][JoystickOffset.Buttons7] = InputStates.BTN_R1;
            KeyMap[2][JoystickOffset.Buttons8] = InputStates.BTN_L2;
            KeyMap[2][JoystickOffset.Buttons9] = InputStates.BTN_R2;
            KeyMap[2][JoystickOffset.Buttons10] = InputStates.BTN_SELECT;
            KeyMap[2][JoystickOffset.Buttons11] = InputStates.BTN_START;
            KeyMap[2][JoystickOffset.Buttons13] = InputStates.BTN_L3;
            KeyMap[2][JoystickOffset.Buttons14] = InputStates.BTN_R3;
        }

        /// <summary>
        /// Null until Init runs, and PostPoll looks offsets up in it directly, so Init must come
        /// first.
        /// </summary>
        private Dictionary<JoystickOffset, int> _currentKeyMap;
        /// <summary>
        /// Set only for the first ID pair in Init; it makes PostPoll drop Z-axis updates.
        /// </summary>
        private bool _isXboxMode;

        public DGamepad(DInputSource inputSource, DeviceInstance dInstance) : base(inputSource, dInstance, Feature.Key | Feature.Joystick, dInstance.InstanceName)
        {
        }

        internal override void Init()
        {
            DIDevice = new Joystick(DIDirectInput, DInstance.InstanceGuid);
            // Background and NonExclusive let the device be read while the window lacks focus and
            // alongside other users of the device.
            DIDevice.SetCooperativeLevel(platform.User32Api.GetCurrentWindowHandle(), CooperativeLevel.Background | CooperativeLevel.NonExclusive);
            // The buffer size has to be set before the device is acquired, which the base class
            // does lazily in Poll; up to 64 events are held between polls.
            DIDevice.Properties.BufferSize = 64;

            int productId = DIDevice.Properties.ProductId;
            int vendorId = DIDevice.Properties.VendorId;

            // Only exact product and vendor pairs select a map, and only the first pair turns on
            // _isXboxMode.
            if (productId == 0x28e && vendorId == 0x45e)
            {
                _isXboxMode = true;
                _currentKeyMap = KeyMap[0];
            }
            else if (productId == 0x5506 && vendorId == 0x11c0)
            {
                _currentKeyMap = KeyMap[1];
            }
            else if (productId == 0x2208 && vendorId == 0x11c2)
            {
                _currentKeyMap = KeyMap[2];
            }
            else
            {
                _currentKeyMap = KeyMap[1];
            }
        }

        protected override void PostPoll(Joystick device, InputStates output)
        {
            foreach (var update in device.GetBufferedData())
            {
                var offset = update.Offset;
                // Hat values are hundredths of a degree clockwise from up, and -1 means centred.
                // All four D-pad keys are cleared first so the previous direction is released,
                // then the matching ones are set. For example, 13500 sets right and down, while -1
                // or an angle not listed, such as 1000, leaves all four released.
                if (offset >= JoystickOffset.PointOfViewControllers0 && offset <= JoystickOffset.PointOfViewControllers3)
                {
                    output.SetKey(InputStates.BTN_DPAD_UP, false);
                    output.SetKey(InputStates.BTN_DPAD_DOWN, false);
                    output.SetKey(InputStates.BTN_DPAD_LEFT, false);
                    output.SetKey(InputStates.BTN_DPAD_RIGHT, false);

                    switch (update.Value)
                    {
                        case -1:
                            break;
                        case 0:
                            output.SetKey(InputStates.BTN_DPAD_UP, true);
                            break;
                        case 4500:
                            output.SetKey(InputStates.BTN_DPAD_UP, true);
                            output.SetKey(InputStates.BTN_DPAD_RIGHT, true);
                            break;
                        case 9000:
                            output.SetKey(InputStates.BTN_DPAD_RIGHT, true);
                            break;
                        case 13500:
                            output.SetKey(InputStates.BTN_DPAD_RIGHT, true);
                            output.SetKey(InputStates.BTN_DPAD_DOWN, true);
                            break;
                        case 18000:
                            output.SetKey(InputStates.BTN_DPAD_DOWN, true);
                            break;
                        case 22500:
                            output.SetKey(InputStates.BTN_DPAD_LEFT, true);
                            output.SetKey(InputStates.BTN_DPAD_DOWN, true);
                            break;
                        case 27000:
                            output.SetKey(InputStates.BTN_DPAD_LEFT, true);
                            break;
                        case 31500:
                            output.SetKey(InputStates.BTN_DPAD_UP, true);
                            output.SetKey(InputStates.BTN_DPAD_LEFT, true);
                            break;
                    }
                }
                else if (offset == JoystickOffset.Z && _isXboxMode)
                {
                    continue;
                }
                else
                {
                    if (_currentKeyMap.ContainsKey(offset))
                    {
                        int code = _currentKeyMap[offset];
                        int value = update.Value;

                        // Relies on the JoystickOffset order: X through RotationZ come before
                        // sliders, hats and buttons, so any offset up to RotationZ is an axis.
                        // Button values are non-zero while pressed.
                        if (offset <= JoystickOffset.RotationZ)
                        {
                            output.SetAxis(code, GetAxisValue(value));
                        }
                        else
                        {
                            output.SetKey(code, value > 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a raw value centred on 32767 to -1..1, with a separate divisor on each side so both
        /// ends land exactly. For example, 0 gives 0/32767 - 1 = -1, 16383 gives about -0.5, 32767
        /// gives 0, and 65535 gives 32768/32768 = 1.
        /// </summary>
        private static float GetAxisValue(int v)
        {
            return v == 32767 ? 0 : v < 32767 ? (v / 32767f - 1f) : ((v - 32767) / 32768f);
        }
    }
}
