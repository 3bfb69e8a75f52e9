/*
 * Keeps one player's devices in one list per feature, and the input-capable devices in a separate
 * list; OnDeviceAdded and OnDeviceRemoved fill and empty these lists. Poll lets each input source
 * write into the player's shared InputStates and send its own events, and then has InputStates
 * report the changes. Reads go to InputStates, while motor and attitude output go to the first
 * device listed for that feature. Suspend and Resume toggle a flag that blanks reads and rejects
 * output, and they release or reacquire every device. _syncRoot guards the lists against
 * concurrent device changes.
 */
namespace DalriNo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class PlayerInterface : IMotorOutputSource, IOutputSource, IAttitudeOutputSource, IDeviceListener
    {
        /// <summary>
        /// Init creates one list for every feature. A device with several features sits in each of
        /// their lists. Init must run before the lookups by feature, or the dictionary indexer
        /// throws.
        /// </summary>
        private readonly Dictionary<GenericDevice.Feature, List<GenericDevice>> _devices = new Dictionary<GenericDevice.Feature, List<GenericDevice>>();
        private readonly List<IInputSource> _allInputDevices = new List<IInputSource>();
        private readonly InputStates _allStates;
        private readonly DeviceDispatcher _deviceDispatcher;
        private readonly object _syncRoot = new object();
        private bool _suspend;

        public PlayerInterface(int id, DeviceDispatcher deviceDispatcher)
        {
            this.Id = id;
            this._deviceDispatcher = deviceDispatcher;
            this._allStates = new InputStates(id);
        }

        public void Init()
        {
            foreach (GenericDevice.Feature feature in GenericDevice.AllFeatures)
            {
                this._devices[feature] = new List<GenericDevice>();
            }
        }

        /// <summary>
        /// The suspend flag is read outside the lock. Sources are polled in registration order, all
        /// into the same InputStates, so when two sources set the same key or axis, the value
        /// written last stays.
        /// </summary>
        public void Poll()
        {
            if (!this._suspend)
            {
                lock (this._syncRoot)
                {
                    EventFlinger instance = EventFlinger.GetInstance();
                    foreach (IInputSource source in this._allInputDevices)
                    {
                        source.Poll(this._allStates);
                        source.GenerateEvents(this.Id, instance);
                    }
                    this._allStates.ProcessModification(instance);
                }
            }
        }

        public void GenerateEvents(int id, EventFlinger eventFlinger)
        {
        }

        public float GetAxis(int axis)
        {
            return (this._suspend ? 0f : this._allStates.GetAxis(axis));
        }

        /// <summary>
        /// Returns 1 for down and 0 for up, and 0 for every key while suspended.
        /// </summary>
        public int GetKeyState(int keyCode)
        {
            if (this._suspend)
            {
                return 0;
            }
            return (this._allStates.GetKey(keyCode) ? 1 : 0);
        }

        public bool SetMotorSpeed(Feedback.Motor motor, float v)
        {
            if (this._suspend)
            {
                return false;
            }
            List<GenericDevice> devices = this.GetDevices(GenericDevice.Feature.Motor);
            if (devices.Count == 0)
            {
                return false;
            }
            // Only the first device in the Motor list is used. The result is false if that device
            // is not an IMotorOutputSource or if it rejects the call.
            IMotorOutputSource source = devices[0] as IMotorOutputSource;
            return source != null && source.SetMotorSpeed(motor, v);
        }

        public bool SendAttitude(float x, float y, float z, float pitch, float yaw, float roll)
        {
            if (this._suspend)
            {
                return false;
            }
            List<GenericDevice> devices = this.GetDevices(GenericDevice.Feature.AttitudeFeedback);
            if (devices.Count == 0)
            {
                return false;
            }
            IAttitudeOutputSource source = devices[0] as IAttitudeOutputSource;
            return source != null && source.SendAttitude(x, y, z, pitch, yaw, roll);
        }

        public void Suspend()
        {
            if (!this._suspend)
            {
                this._suspend = true;
                // A device check on the timer's thread may change the lists meanwhile.
                lock (this._syncRoot)
                {
                    foreach (GenericDevice device in this._devices.SelectMany(devices => devices.Value))
                    {
                        device.Unacquire();
                    }
                }
            }
        }

        public void Resume()
        {
            if (this._suspend)
            {
                this._suspend = false;
                // A device check on the timer's thread may change the lists meanwhile.
                lock (this._syncRoot)
                {
                    foreach (GenericDevice device in this._devices.SelectMany(devices => devices.Value))
                    {
                        device.Acquire();
                    }
                }
            }
        }

        /// <summary>
        /// An input source that is not registered returns false at once, without touching the
        /// feature lists. Otherwise the device is removed from each list of its features. Using |
        /// instead of || makes Aggregate visit every list, and the result is true if any list held
        /// the device.
        /// </summary>
        public bool OnDeviceRemoved(GenericDevice d)
        {
            lock (this._syncRoot)
            {
                IInputSource item = d as IInputSource;
                if ((item != null) && !this._allInputDevices.Remove(item))
                {
                    return false;
                }
                GenericDevice.Feature features = d.Features;
                return GenericDevice.AllFeatures.Where(feature => (features & feature) == feature).Aggregate(false, (current, feature) => current | this._devices[feature].Remove(d));
            }
        }

        /// <summary>
        /// A device already registered as an input source, or found in a feature list checked
        /// before the first empty one, counts as success. Otherwise it is accepted only if at least
        /// one of its feature lists is empty, and it then joins all of them. Example: features A
        /// and B, with A holding another device and B empty, puts it in both lists; if both lists
        /// are taken it returns false.
        /// </summary>
        public bool OnDeviceAdded(GenericDevice d)
        {
            lock (this._syncRoot)
            {
                GenericDevice.Feature features = d.Features;
                IInputSource inputSource = null;
                if ((features & GenericDevice.AllInputFeature) != 0)
                {
                    IInputSource candidate = d as IInputSource;
                    if (candidate == null)
                    {
                        throw new ArgumentException("A device has input feature but not an IInputSource!");
                    }
                    if (this._allInputDevices.Contains(candidate))
                    {
                        return true;
                    }
                    inputSource = candidate;
                }
                bool hasFreeSlot = false;
                foreach (List<GenericDevice> list in from feature in GenericDevice.AllFeatures
                    where (features & feature) == feature
                    select this._devices[feature])
                {
                    if (list.Contains(d))
                    {
                        return true;
                    }
                    if (list.Count == 0)
                    {
                        hasFreeSlot = true;
                        break;
                    }
                }
                if (!hasFreeSlot)
                {
                    return false;
                }
                foreach (List<GenericDevice> list in from feature in GenericDevice.AllFeatures
                    where (features & feature) == feature
                    select this._devices[feature])
                {
                    list.Add(d);
                }
                if (inputSource != null)
                {
                    this._allInputDevices.Add(inputSource);
                }
                // The device is acquired only after it is fully registered with this player, and only
                // while the player is not suspended; Resume acquires it otherwise.
                if (!this._suspend)
                {
                    d.Acquire();
                }
                return true;
            }
        }

        /// <summary>
        /// Gathers the devices of every feature included in the mask. Distinct drops repeats of
        /// devices that sit in several of those lists. The returned list is new, so callers can use
        /// it outside the lock.
        /// </summary>
        private List<GenericDevice> GetDevices(GenericDevice.Feature features)
        {
            lock (this._syncRoot)
            {
                List<GenericDevice> collection = new List<GenericDevice>();
                foreach (GenericDevice.Feature feature in from feature in GenericDevice.AllFeatures
                    where (feature & features) == feature
                    select feature)
                {
                    collection.AddRange(this._devices[feature]);
                }
                return collection.Distinct().ToList();
            }
        }

        /// <summary>
        /// 1-based player number, also written as the player id into every event.
        /// </summary>
        public int Id { get; }
    }
}
