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

        static DGamepad()
        {
            KeyMap = new Dictionary<JoystickOffset, int>[3];
            for (var i = 0; i < KeyMap.Length; i++)
            {
                KeyMap[i] = new Dictionary<JoystickOffset, int>();
            }

            KeyMap[0][JoystickOffset.X] = Axis.valueLeftThumbX;
            KeyMap[0][JoystickOffset.Y] = Axis.valueLeftThumbY;
            KeyMap[0][JoystickOffset.RotationX] = Axis.valueRightThumbX;
            KeyMap[0][JoystickOffset.RotationY] = Axis.valueRightThumbY;
            KeyMap[0][JoystickOffset.Buttons0] = Keycode.keyButtonA;
            KeyMap[0][JoystickOffset.Buttons1] = Keycode.keyButtonB;
            KeyMap[0][JoystickOffset.Buttons2] = Keycode.keyButtonX;
            KeyMap[0][JoystickOffset.Buttons3] = Keycode.keyButtonY;
            KeyMap[0][JoystickOffset.Buttons4] = Keycode.keyButtonL1;
            KeyMap[0][JoystickOffset.Buttons5] = Keycode.keyButtonR1;
            KeyMap[0][JoystickOffset.Buttons6] = Keycode.keyButtonStart;
            KeyMap[0][JoystickOffset.Buttons7] = Keycode.keyButtonStart;
            KeyMap[0][JoystickOffset.Buttons8] = Keycode.keyButtonThumbL;
            KeyMap[0][JoystickOffset.Buttons9] = Keycode.keyButtonThumbR;

            KeyMap[1][JoystickOffset.X] = Axis.valueLeftThumbX;
            KeyMap[1][JoystickOffset.Y] = Axis.valueLeftThumbY;
            KeyMap[1][JoystickOffset.Z] = Axis.valueRightThumbX;
            KeyMap[1][JoystickOffset.RotationZ] = Axis.valueRightThumbY;
            KeyMap[1][JoystickOffset.Buttons0] = Keycode.keyButtonY;
            KeyMap[1][JoystickOffset.Buttons1] = Keycode.keyButtonB;
            KeyMap[1][JoystickOffset.Buttons2] = Keycode.keyButtonA;
            KeyMap[1][JoystickOffset.Buttons3] = Keycode.keyButtonX;
            KeyMap[1][JoystickOffset.Buttons4] = Keycode.keyButtonL1;
            KeyMap[1][JoystickOffset.Buttons5] = Keycode.keyButtonR1;
            KeyMap[1][JoystickOffset.Buttons6] = Keycode.keyButtonL2;
            KeyMap[1][JoystickOffset.Buttons7] = Keycode.keyButtonR2;
            KeyMap[1][JoystickOffset.Buttons8] = Keycode.keyButtonSelect;
            KeyMap[1][JoystickOffset.Buttons9] = Keycode.keyButtonStart;
            KeyMap[1][JoystickOffset.Buttons10] = Keycode.keyButtonThumbL;
            KeyMap[1][JoystickOffset.Buttons11] = Keycode.keyButtonThumbR;

            KeyMap[2][JoystickOffset.X] = Axis.valueLeftThumbX;
            KeyMap[2][JoystickOffset.Y] = Axis.valueLeftThumbY;
            KeyMap[2][JoystickOffset.Z] = Axis.valueRightThumbX;
            KeyMap[2][JoystickOffset.RotationZ] = Axis.valueRightThumbY;
            KeyMap[2][JoystickOffset.Buttons0] = Keycode.keyButtonA;
            KeyMap[2][JoystickOffset.Buttons1] = Keycode.keyButtonB;
            KeyMap[2][JoystickOffset.Buttons3] = Keycode.keyButtonX;
            KeyMap[2][JoystickOffset.Buttons4] = Keycode.keyButtonY;
            KeyMap[2][JoystickOffset.Buttons6] = Keycode.keyButtonL1;
            KeyMap[2][JoystickOffset.Buttons7] = Keycode.keyButtonR1;
            KeyMap[2][JoystickOffset.Buttons8] = Keycode.keyButtonL2;
            KeyMap[2][JoystickOffset.Buttons9] = Keycode.keyButtonR2;
            KeyMap[2][JoystickOffset.Buttons10] = Keycode.keyButtonSelect;
            KeyMap[2][JoystickOffset.Buttons11] = Keycode.keyButtonStart;
            KeyMap[2][JoystickOffset.Buttons13] = Keycode.keyButtonThumbL;
            KeyMap[2][JoystickOffset.Buttons14] = Keycode.keyButtonThumbR;
        }

        private Dictionary<JoystickOffset, int> _currentKeyMap;
        private bool _isXboxMode;

        public DGamepad(DInputSource inputSource, DeviceInstance dInstance) : base(inputSource, dInstance, Feature.Key | Feature.Joystick, dInstance.InstanceName)
        {
        }

        internal override void Init()
        {
            DIDevice = new Joystick(DIDirectInput, DInstance.InstanceGuid);
            DIDevice.SetCooperativeLevel(platform.User32Api.GetCurrentWindowHandle(), CooperativeLevel.Background | CooperativeLevel.NonExclusive);
            DIDevice.Properties.BufferSize = 64;

            int productId = DIDevice.Properties.ProductId;
            int vendorId = DIDevice.Properties.VendorId;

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
                if (offset >= JoystickOffset.PointOfViewControllers0 && offset <= JoystickOffset.PointOfViewControllers3)
                {
                    output.SetKey(Keycode.keyButtonDpadUp, false);
                    output.SetKey(Keycode.keyButtonDpadDown, false);
                    output.SetKey(Keycode.keyButtonDpadLeft, false);
                    output.SetKey(Keycode.keyButtonDpadRight, false);

                    switch (update.Value)
                    {
                        case -1:
                            break;
                        case 0:
                            output.SetKey(Keycode.keyButtonDpadUp, true);
                            break;
                        case 4500:
                            output.SetKey(Keycode.keyButtonDpadUp, true);
                            output.SetKey(Keycode.keyButtonDpadRight, true);
                            break;
                        case 9000:
                            output.SetKey(Keycode.keyButtonDpadRight, true);
                            break;
                        case 13500:
                            output.SetKey(Keycode.keyButtonDpadRight, true);
                            output.SetKey(Keycode.keyButtonDpadDown, true);
                            break;
                        case 18000:
                            output.SetKey(Keycode.keyButtonDpadDown, true);
                            break;
                        case 22500:
                            output.SetKey(Keycode.keyButtonDpadLeft, true);
                            output.SetKey(Keycode.keyButtonDpadDown, true);
                            break;
                        case 27000:
                            output.SetKey(Keycode.keyButtonDpadLeft, true);
                            break;
                        case 31500:
                            output.SetKey(Keycode.keyButtonDpadUp, true);
                            output.SetKey(Keycode.keyButtonDpadLeft, true);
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

        private static float GetAxisValue(int v)
        {
            return v == 32767 ? 0 : v < 32767 ? (v / 32767f - 1f) : ((v - 32767) / 32768f);
        }
    }
}
