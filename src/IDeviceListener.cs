/*
 * Callbacks a device source invokes when a device disappears or appears.
 */
namespace DalriNo
{
	public interface IDeviceListener
	{
        bool OnDeviceRemoved(GenericDevice d);
        bool OnDeviceAdded(GenericDevice d);
	}
}
