/*
 * Tracks connected devices through one shared manager. A repeating 2000 ms timer polls every
 * registered device source and passes this manager to each as its listener. An added device gets a
 * sequential id, is initialised and is queued; the queue goes to an outer listener only after all
 * sources are polled. A removal is forwarded at once and then unregistered. Separate locks guard
 * the timer, the id map and the source list, and Startup must run before any polling happens.
 */
using System;
using System.Collections.Generic;
using DalriNo.platform;

namespace DalriNo
{
    class DeviceManager : IDeviceListener
    {
        private static DeviceManager _instance;

        /// <summary>
        /// Creates the instance on the first call and returns that same one afterwards; the private
        /// constructor makes this the only way to get it.
        /// </summary>
        public static DeviceManager GetInstance()
        {
            return _instance ?? (_instance = new DeviceManager());
        }

        private IDeviceListener _listener;

        private readonly object _syncRootTask = new object();
        private readonly object _syncRootDevice = new object();
        private readonly object _syncRootSource = new object();

        private readonly Dictionary<int, GenericDevice> _devices = new Dictionary<int, GenericDevice>();
        private readonly List<IDeviceSource> _deviceSources = new List<IDeviceSource>();
        private readonly List<GenericDevice> _deviceAdded = new List<GenericDevice>();
        private TimerImpl _deviceManagerTimer;
        /// <summary>
        /// Next id to hand out; ids start at 0, only grow and are never reused.
        /// </summary>
        private volatile int _deviceId = 0;

        private DeviceManager()
        {
        }

        internal void Init()
        {
        }

        /// <summary>
        /// Calling this again while a timer exists does nothing, so only one poll loop runs.
        /// </summary>
        internal void Startup() {
            lock (_syncRootTask) {
                if (_deviceManagerTimer == null) {
                    _deviceManagerTimer = TimerImpl.StartTimer(CheckDeviceChange, 2000);
                }
            }
        }

        internal void Stop() {
            lock (_syncRootTask) {
                if (_deviceManagerTimer!=null) {
                    _deviceManagerTimer.Dispose();
                    _deviceManagerTimer = null;
                }
            }
        }


        /// <summary>
        /// Delivers queued additions only after every source has been polled, then clears the queue
        /// so each device is announced once.
        /// </summary>
        private void CheckDeviceChange()
        {
            lock (_syncRootSource)
            {
                foreach(IDeviceSource source in _deviceSources)
                {
                    source.CheckDeviceChange(this);
                }
                foreach (GenericDevice device in _deviceAdded)
                {
                    if (_listener != null) _listener.OnDeviceAdded(device);
                }
                _deviceAdded.Clear();
            }
        }

        public bool OnDeviceRemoved(GenericDevice d)
        {
            if (_listener != null) _listener.OnDeviceRemoved(d);
            UnregisterDevice(d);
            return true;
        }

        public bool OnDeviceAdded(GenericDevice d)
        {
            try
            {
                // RegisterDevice returns -1 for a device that already has an id or is already
                // mapped; such a device is neither initialised again nor queued, yet true is still
                // returned.
                if (RegisterDevice(d) != -1)
                {
                    d.Init();
                    _deviceAdded.Add(d);
                }
                return true;
            }
            catch (Exception exception)
            {
                NDebug.WriteLine(exception);
                UnregisterDevice(d);
            }
            // False means registration or Init threw; the device was unregistered and not queued.
            return false;
        }

        public void AddDeviceSource(IDeviceSource deviceSource)
        {
            lock (_syncRootSource)
            {
                if (!_deviceSources.Contains(deviceSource))
                {
                    _deviceSources.Add(deviceSource);
                    NDebug.WriteLine("Device source added: " + deviceSource.GetType());
                }
            }
        }

        public void RemoveDeviceSource(IDeviceSource deviceSource)
        {
            lock (_syncRootSource)
            {
                _deviceSources.Remove(deviceSource);
            }
        }

        public int RegisterDevice(GenericDevice device)
        {
            // Example: the first two devices get ids 0 and 1; if id 0 is unregistered and the
            // device is registered again, it gets 2.
            if (device.Id != -1) return -1;
            lock (_syncRootDevice)
            {
                if (_devices.ContainsValue(device)) return -1;
                var id = _deviceId++;
                _devices[id] = device;
                device.Id = id;
                return id;
            }
        }


        public void UnregisterDevice(GenericDevice device)
        {
            var deviceId = device.Id;
            if (deviceId == -1) return;
            lock (_syncRootDevice)
            {
                _devices.Remove(deviceId);
                // Resetting Id to -1 lets the same device be registered again later under a new
                // id.
                device.Id = -1;
            }
        }


        public GenericDevice GetDevice(int id)
        {
            lock (_syncRootDevice)
            {
                if (_devices.ContainsKey(id))
                {
                    return _devices[id];
                }
            }
            // An unknown id gives null rather than throwing.
            return null;
        }

        public void SetDeviceListener(IDeviceListener l)
        {
            _listener = l;
        }
    }
}
