/*
 * Output source extended with one call taking x, y, z, pitch, yaw and roll.
 */
namespace DalriNo
{
	internal interface IAttitudeOutputSource : IOutputSource
	{
        bool SendAttitude(float x, float y, float z, float pitch, float yaw, float roll);
	}
}
