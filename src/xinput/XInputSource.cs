/*
 * Manages the four XInput user slots, creating one device per slot in Init and reporting
 * connections and disconnections to a listener. CheckDeviceChange probes each unconnected slot
 * without writing input. It reports removals inside its loop, while additions are collected and
 * reported after the loop.
 */
namespace DalriNo.xinput
{
    using System.Collections.Generic;

    internal class XInputSource : IDeviceSource
    {
        public const int XUSER_MAX_COUNT = 4;

        private readonly XInputDevice[] _allDevices = new XInputDevice[XUSER_MAX_COUNT];
        private readonly bool[] _deviceConnected = new bool[XUSER_MAX_COUNT];
        /// <summary>
        /// Set by DeviceDisconnected when a device's Poll fails and cleared by the next
        /// CheckDeviceChange, which reports the removal; that slot can be found again only in a
        /// later check.
        /// </summary>
        private readonly bool[] _deviceDisconnected = new bool[XUSER_MAX_COUNT];

        public bool Init()
        {
            for (int i = 0; i < XUSER_MAX_COUNT; i++)
            {
                _deviceConnected[i] = false;
                _deviceDisconnected[i] = false;
                _allDevices[i] = new XInputDevice(this, i);
            }

            return true;
        }

        public void CheckDeviceChange(IDeviceListener listener)
        {
            List<GenericDevice> toAdd = new List<GenericDevice>();
            for (int i = 0; i < XUSER_MAX_COUNT; i++)
            {
                var device = _allDevices[i];
                if (!_deviceConnected[i])
                {
                    // Calling PollInternal with no output only tests whether the controller
                    // answers.
                    if (device.PollInternal())
                    {
                        toAdd.Add(device);
                        _deviceConnected[i] = true;
                    }
                }
                else if (_deviceDisconnected[i])
                {
                    _deviceDisconnected[i] = false;
                    _deviceConnected[i] = false;
                    // With a null listener the flags still change, so the removal goes unreported.
                    listener?.OnDeviceRemoved(device);
                }
            }

            foreach (var device in toAdd)
            {
                listener?.OnDeviceAdded(device);
            }
        }

        internal void DeviceDisconnected(int id)
        {
            _deviceDisconnected[id] = true;
        }
    }
}
