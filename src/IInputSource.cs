/*
 * Input source that polls into an InputStates and raises events through an EventFlinger.
 */
namespace DalriNo
{
	internal interface IInputSource 
	{
		void Poll(InputStates output);
		void GenerateEvents(int id,EventFlinger eventFlinger);
	}
}
