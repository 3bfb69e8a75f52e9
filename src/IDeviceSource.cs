/*
 * Device source contract: Init must precede CheckDeviceChange, which reports devices to a
 * listener.
 */
namespace DalriNo
{
	internal interface IDeviceSource
	{
		bool Init();

		void CheckDeviceChange(IDeviceListener listener);
	}
}
