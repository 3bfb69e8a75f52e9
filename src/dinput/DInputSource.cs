/*
 * Tracks DirectInput devices by instance GUID and reports changes to an IDeviceListener. Init must
 * run before CheckDeviceChange, which uses the DirectInput object Init creates. Each check clears
 * every known device's Hit flag, sets it again for those still enumerated, removes the rest, then
 * wraps newly seen ones through CreateDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX.DirectInput;

namespace DalriNo.dinput
{
	class DInputSource : IDeviceSource
	{
		internal DirectInput _directInput;

		public bool Init()
		{
			_directInput = new DirectInput();
			return true;
		}

		/// <summary>
		/// Keyed by InstanceGuid; holds only devices for which CreateDevice returned non-null.
		/// </summary>
		readonly Dictionary<Guid, DInputDeviceBase> _allDevices = new Dictionary<Guid, DInputDeviceBase>();

		public void CheckDeviceChange(IDeviceListener listener)
		{
			foreach (var device in _allDevices)
			{
				device.Value.Hit = false;
			}
			var newDevices = new List<DeviceInstance>();
			foreach (var d in _directInput.GetDevices())
			{
				if (_allDevices.ContainsKey(d.InstanceGuid))
				{
					_allDevices[d.InstanceGuid].Hit = true;
				}
				else
				{
					newDevices.Add(d);
				}
			}

			// ToList copies the matches first, so entries can be removed from the dictionary
			// inside the loop.
			foreach (DeviceInstance d in (from device in _allDevices where !device.Value.Hit select device.Value.DInstance).ToList())
			{
				var removed = _allDevices[d.InstanceGuid];
				_allDevices.Remove(d.InstanceGuid);
				if (listener != null)
					listener.OnDeviceRemoved(removed);
			}
			foreach (var d in newDevices)
			{
                var dev = CreateDevice(d);
				// Unsupported device types yield null and are not stored, so they count as new
				// again on every check.
				if (dev != null)
				{
                    _allDevices[d.InstanceGuid] = dev;
					if (listener != null)
						listener.OnDeviceAdded(dev);
				}
			}

		}

	    DInputDeviceBase CreateDevice(DeviceInstance d)
		{

			switch (d.Type)
			{
                case DeviceType.Mouse:
                    {
                        return new DMouse(this,d);
                    }
                case DeviceType.Keyboard:
                    {
                        return new DKeyboard(this,d);
                    }
                case DeviceType.Gamepad:
                case DeviceType.Joystick:
					{
                        return new DGamepad(this,d);
					}
			}
            return null;

		}
	}
}
