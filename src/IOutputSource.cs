namespace DalriNo
{
	/// <summary>
	/// Base of the output sources: a device or player that feedback can be sent to.
	/// </summary>
	internal interface IOutputSource
	{
	}
}
