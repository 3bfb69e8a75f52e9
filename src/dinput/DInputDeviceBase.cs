/*
 * Shared base for the DirectInput devices. The non-generic class keeps the DirectInput instance
 * taken from the source, the device instance and the name. The generic class adds the typed device
 * handle and the acquired state, plus a Poll that acquires on demand, calls the device's Poll and
 * then hands the device to the subclass's PostPoll to fill InputStates.
 */
using SharpDX.DirectInput;

namespace DalriNo.dinput
{
    abstract class DInputDeviceBase : GenericDevice
    {
        protected readonly DInputSource InputSource;
        protected readonly DirectInput DIDirectInput;

        internal bool Hit { get; set; }
        internal DeviceInstance DInstance { get; }

        protected DInputDeviceBase(DInputSource inputSource, DeviceInstance dInstance, Feature features, string name) : base(features)
        {
            DIDirectInput = inputSource._directInput;
            InputSource = inputSource;
            Name = name;
            DInstance = dInstance;
        }
    }

    abstract class DInputDeviceBase<T> : DInputDeviceBase, IInputSource where T : Device
    {
        /// <summary>
        /// Tracks a successful Acquire so repeated calls skip the native call; Poll clears it after
        /// a SharpDX error so the next Poll acquires again.
        /// </summary>
        private bool _acquired;

        /// <summary>
        /// Set by each subclass's Init; Acquire, Unacquire and Poll assume it is non-null.
        /// </summary>
        protected T DIDevice { get; set; }

        protected DInputDeviceBase(DInputSource inputSource, DeviceInstance dInstance, Feature features, string name) : base(inputSource, dInstance, features, name)
        {
        }

        /// <summary>
        /// Returns true when the device is already acquired or acquiring succeeds; a SharpDX
        /// failure is logged, returns false and leaves the state unacquired.
        /// </summary>
        internal override bool Acquire()
        {
            if (_acquired)
            {
                return true;
            }

            try
            {
                DIDevice.Acquire();
                _acquired = true;
            }
            catch (SharpDX.SharpDXException e)
            {
                NDebug.WriteLine(e);
                return false;
            }

            return true;
        }

        internal override bool Unacquire()
        {
            if (!_acquired)
            {
                return true;
            }

            try
            {
                DIDevice.Unacquire();
                _acquired = false;
            }
            catch (SharpDX.SharpDXException e)
            {
                NDebug.WriteLine(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// When acquiring fails, output is left untouched this round. An error while polling or
        /// reading is logged and marks the device unacquired instead of being thrown, so a lost
        /// device is retried on the next call.
        /// </summary>
        public void Poll(InputStates output)
        {
            if (!Acquire())
            {
                return;
            }

            try
            {
                DIDevice.Poll();
                PostPoll(DIDevice, output);
            }
            catch (SharpDX.SharpDXException e)
            {
                NDebug.WriteLine(e);
                _acquired = false;
            }
        }

        protected abstract void PostPoll(T device, InputStates output);

        public virtual void GenerateEvents(int id, EventFlinger eventFlinger)
        {
        }
    }
}
