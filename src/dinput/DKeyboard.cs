/*
 * Reads the system keyboard through DirectInput and copies each buffered key change into
 * InputStates, using the DirectInput key number itself as the InputStates key index, so each poll
 * writes only the keys that changed since the last one.
 */
using SharpDX.DirectInput;

namespace DalriNo.dinput
{
    class DKeyboard : DInputDeviceBase<Keyboard>
    {
        public DKeyboard(DInputSource inputSource, DeviceInstance dInstance) : base(inputSource, dInstance, Feature.Keyboard, dInstance.InstanceName)
        {
        }

        internal override void Init()
        {
            DIDevice = new Keyboard(DIDirectInput);
            DIDevice.SetCooperativeLevel(platform.User32Api.GetCurrentWindowHandle(), CooperativeLevel.Background | CooperativeLevel.NonExclusive);
            DIDevice.Properties.BufferSize = 64;
        }

        protected override void PostPoll(Keyboard device, InputStates output)
        {
            foreach (var key in device.GetBufferedData())
            {
                output.SetKey((int)key.Key, key.IsPressed);
            }
        }
    }
}
