using System.Collections.Generic;
using SharpDX.DirectInput;

namespace DalriNo.dinput
{
    class DMouse : DInputDeviceBase<Mouse>
    {
        private static readonly Dictionary<MouseOffset, int> KeyMap;

        static DMouse()
        {
            KeyMap = new Dictionary<MouseOffset, int>();
            KeyMap[MouseOffset.Buttons0] = Keycode.keyButtonMouseLeft;
            KeyMap[MouseOffset.Buttons1] = Keycode.keyButtonMouseRight;
            KeyMap[MouseOffset.Buttons2] = Keycode.keyButtonMouseMiddle;
            KeyMap[MouseOffset.Buttons3] = Keycode.keyButtonMouse3;
            KeyMap[MouseOffset.Buttons4] = Keycode.keyButtonMouse4;
            KeyMap[MouseOffset.Buttons5] = Keycode.keyButtonMouse5;
            KeyMap[MouseOffset.Buttons6] = Keycode.keyButtonMouse6;
            KeyMap[MouseOffset.Buttons7] = Keycode.keyButtonMouse6;

            KeyMap[MouseOffset.X] = 0;
            KeyMap[MouseOffset.Y] = 1;
            KeyMap[MouseOffset.Z] = 2;
        }

        public DMouse(DInputSource inputSource, DeviceInstance dInstance) : base(inputSource, dInstance, Feature.Mouse, dInstance.InstanceName)
        {
        }

        internal override void Init()
        {
            DIDevice = new Mouse(DIDirectInput);
            DIDevice.SetCooperativeLevel(platform.User32Api.GetCurrentWindowHandle(), CooperativeLevel.Background | CooperativeLevel.NonExclusive);
            DIDevice.Properties.BufferSize = 64;
        }

        protected override void PostPoll(Mouse device, InputStates output)
        {
            float[] axis = new float[3];

            foreach (var update in device.GetBufferedData())
            {
                if (update.IsButton)
                {
                    output.SetKey(KeyMap[update.Offset], (update.Value & 0b1000_0000) != 0);
                }
                else
                {
                    axis[KeyMap[update.Offset]] += update.Value;
                }
            }

            output.SetAxis(Axis.valueMouseX, axis[0]);
            output.SetAxis(Axis.valueMouseY, axis[1]);
            output.SetAxis(Axis.valueMouseWheel, axis[2]);
        }
    }
}
