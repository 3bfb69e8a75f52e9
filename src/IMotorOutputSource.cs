/*
 * Output source extended with a call setting one Feedback.Motor's speed.
 */
namespace DalriNo
{
	internal interface IMotorOutputSource : IOutputSource
	{
		bool SetMotorSpeed(Feedback.Motor motor, float v);
	}
}
