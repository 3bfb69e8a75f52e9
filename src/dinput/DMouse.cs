/*
 * Reads the system mouse through DirectInput, turning buffered button changes into InputStates
 * mouse buttons and summing movement into the three mouse axes on each poll.
 */
using System.Collections.Generic;
using SharpDX.DirectInput;

namespace DalriNo.dinput
{
    class DMouse : DInputDeviceBase<Mouse>
    {
        /// <summary>
        /// One table with two roles: button offsets map to InputStates key codes, while X, Y and Z
        /// map to indexes 0 to 2 of the axis array in PostPoll.
        /// </summary>
        private static readonly Dictionary<MouseOffset, int> KeyMap;

        static DMouse()
        {
            KeyMap = new Dictionary<MouseOffset, int>();
            KeyMap[MouseOffset.Buttons0] = InputStates.BTN_MOUSE_LEFT;
            KeyMap[MouseOffset.Buttons1] = InputStates.BTN_MOUSE_RIGHT;
            KeyMap[MouseOffset.Buttons2] = InputStates.BTN_MOUSE_MIDDLE;
            KeyMap[MouseOffset.Buttons3] = InputStates.BTN_MOUSE_0;
            KeyMap[MouseOffset.Buttons4] = InputStates.BTN_MOUSE_1;
            KeyMap[MouseOffset.Buttons5] = InputStates.BTN_MOUSE_2;
            KeyMap[MouseOffset.Buttons6] = InputStates.BTN_MOUSE_3;
            KeyMap[MouseOffset.Buttons7] = InputStates.BTN_MOUSE_4;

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
            // A new array each poll, so the axes are written as zero when no movement arrived.
            float[] axis = new float[3];

            foreach (var update in device.GetBufferedData())
            {
                if (update.IsButton)
                {
                    // A button is down when bit 0x80 of its value is set.
                    output.SetKey(KeyMap[update.Offset], (update.Value & 0b1000_0000) != 0);
                }
                else
                {
                    // Movement values are added up, so two X updates of 3 and -1 in one poll give
                    // 2.
                    axis[KeyMap[update.Offset]] += update.Value;
                }
            }

            output.SetAxis(InputStates.AXIS_MOUSE_X, axis[0]);
            output.SetAxis(InputStates.AXIS_MOUSE_Y, axis[1]);
            output.SetAxis(InputStates.AXIS_MOUSE_Z, axis[2]);
        }
    }
}
